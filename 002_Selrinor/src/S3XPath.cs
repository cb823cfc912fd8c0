using System;
using System.Text;

namespace Selrinor
{
	public static class S3XPath
	{
		public static string Descendant(string localNamePath)
		{
			StringBuilder buf = new StringBuilder("/");
			foreach (string localName in localNamePath.Split('/'))
			{
				if (localName.Length == 0)
				{
					continue;
				}
				buf.Append("/*[local-name()='").Append(localName).Append("']");
			}
			return buf.ToString();
		}
	}
}

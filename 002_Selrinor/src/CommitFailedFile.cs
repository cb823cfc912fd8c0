/*
 * Holds the path and error message of a file that failed during a commit. It can be built from a
 * stream, where the path is read before the message, or from JSON. It can be written back to JSON
 * or to a MemoryStream in that same order.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public class CommitFailedFile
	{
		private string _path;
		private string _errorMessage;
			
		/// <summary>
		/// Because || short-circuits, the message is only read if reading the path succeeded. On
		/// any failure the result is null and the error is set.
		/// </summary>
		public static CommitFailedFile NewCommitFailedFile(Stream theStream, ref FError error) {
			string path = null;
			string errorMsg = null;
			if (!StringIO.Read(ref path, theStream, ref error)
				|| !StringIO.Read(ref errorMsg, theStream, ref error)) {
				return null;
			}
			return new CommitFailedFile(path, errorMsg);
		}
			
		public CommitFailedFile(string thePath, string theErrorMessage) {
			this._path = thePath;
			this._errorMessage = theErrorMessage;
		}
			
		public CommitFailedFile(JObject json) {
			this._path = JObjects.StringValue(json, "path");
			this._errorMessage = JObjects.StringValue(json, "errorMessage");
		}
			
		public string Path {
			get {
				return this._path;
			}
		}
			
		public string ErrorMessage {
			get {
				return _errorMessage;
			}
		}
			
		/// <summary>
		/// path is left out when it is null, but errorMessage is always added, even when it is
		/// null.
		/// </summary>
		public Dictionary<string, object> ToJSON() {
			Dictionary<string, object> ret = new Dictionary<string, object> ();
			if (_path != null){ 
				ret.Add ("path", _path);
			}
			ret.Add ("errorMessage", _errorMessage);
			return ret;
		}
		/// <summary>
		/// Uses the StringIO.Write overload that takes no error parameter, writing path then
		/// message to match what NewCommitFailedFile reads.
		/// </summary>
		public void WriteToStream(MemoryStream theStream) {
			StringIO.Write(this._path, theStream);
			StringIO.Write(this._errorMessage, theStream);
		}
	}
}

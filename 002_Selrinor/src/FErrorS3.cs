/*
 * Adds a test to FError that is true only for an HTTP error result in the S3 domain whose
 * AmazonCode entry equals InvalidObjectState.
 */
using System;
using System.Text;

namespace Selrinor
{
    internal static class FErrorS3
    {
        public static bool IsS3InvalidObjectStateError(this FError theError)
        {
            return theError.IsErrorWithDomainAndCode(S3ServiceConstants.ErrorDomain, SelrinorErrorCode.HTTPErrorResult)
                && theError.UserInfo.ContainsKey("AmazonCode")
                && theError.UserInfo.GetString("AmazonCode").Equals("InvalidObjectState");
        }
    }
}

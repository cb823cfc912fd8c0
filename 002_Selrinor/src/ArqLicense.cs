/*
 * Loads, verifies, saves and deletes a single license record kept as license.json in the
 * application support directory. NewFromLocalFile reads the JSON and decrypts any stored signature
 * keys with PasswordCryptor. It then builds either a legacy lifetime license or a signed license,
 * and returns it only if IsValid passes. IsValid rebuilds a colon-separated string from the fields
 * and checks an RSA signature over it, choosing the format by whether LicenseKey4, LicenseKey3 or
 * LicenseKey is present. ToJSON and Save do the reverse, encrypting the keys before writing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor
{
    public class ArqLicense
    {
	    /// <summary>
	    /// PEM public key used by ValidateLicenseKeyString for every non-legacy signature check;
	    /// signatures made for this key would no longer verify if it changed.
	    /// </summary>
	    private const string PUBLIC_KEY_BASE64 = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA0PdBFvZZGJA+y5fdkzZVSh2haYyUJGmfmDi90J5Jr+Wj7HCXbJa1y2rhTl5qazTKtBy4joi08GfPttDcE6A0c2nVV2jxW5lT9QNZ2X7jNLQQtVYz+1JFnVUR5uoLBNM7NBHfGnig8tZvF5EwZafPcvAL7cHyUL/83tfy9qFj2KN4W4ZnvUNSqv7TQEPi3cbg3StuYLnksYc5SEUuc32NQ10mkHC7FDCQLVgjg8p0MB40av+dXOHBmCJ2Sw4VwjQIuVpR/FCSvlXkRuCIxSHydUZXriE9jbpZctvt7k/3ghESvh6jKp53iD7vo1oADlmzalC9XRCQAlmekh/DFRVoHQIDAQAB\n-----END PUBLIC KEY-----\n";
	    private const int KEY_LENGTH = 128;
	    /// <summary>
	    /// Returns true when the file is already absent, so deleting twice is not an error; returns
	    /// false only when RemoveItemAtPath fails, leaving its error in place.
	    /// </summary>
	    public static bool DeleteLocalFile(ref FError error) {
	        FileManager fileMan = FileManager.SharedFileManager;
		    log.Debug("deleting ArqLicense file " + Path());
		    if (fileMan.ItemExistsAtPath(Path())) {
			    if (!fileMan.RemoveItemAtPath(Path(), ref error)) {
				    return false;
			    }
		    }
		    return true;
	    }
        /// <summary>
        /// Returns null with error set on any failure. Failures include a missing file (NotFound),
        /// a failed read, failed key decryption and a failed signature check. An exception while
        /// parsing becomes a Generic error carrying its message. Any instance returned has already
        /// passed IsValid.
        /// </summary>
        public static ArqLicense NewFromLocalFile(ref FError error) {
             FileManager fileMan = FileManager.SharedFileManager;
    	    if (!fileMan.ItemExistsAtPath(Path())) {
        		error = new FError(GetErrorDomain(), (int)FErrorCode.ErrorCode_NotFound, "License file missing");
                return null;
    	    }
    	    using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
    	    if (!fileMan.GetContentsOfFile(Path(), stream, ref error)) {
        		return null;
    	    }
    	    try {
        		// The whole file is buffered in memory and decoded as UTF-8 before parsing;
        		// malformed JSON throws and is reported by the catch below.
        		JObject json = JObject.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
        		int dataVersion = JObjects.IntValue(json, "dataVersion");
    
        		// Optional fields default to false, null or 0 instead of failing, so files lacking
        		// a field still load.
        		bool isLegacyLifetime = (json["isLegacyLifetime"] != null) ? json["isLegacyLifetime"].Value<bool>() : false;
    
        		// The following are only set if isLegacyLifetime is true...
        		string arq5ProductCode = (json["arq5ProductCode"] != null) ? json["arq5ProductCode"].Value<string>() : null;
        		string arq5LicenseUser = (json["arq5LicenseUser"] != null) ? json["arq5LicenseUser"].Value<string>() : null;
        		string arq5LicenseKey = (json["arq5LicenseKey"] != null) ? json["arq5LicenseKey"].Value<string>() : null;
    
        		string emailAddress = (json["emailAddress"] != null) ? json["emailAddress"].Value<string>() : null;
        		string licenseType = (json["licenseType"] != null) ? json["licenseType"].Value<string>() : null;
        		string productCode = (json["productCode"] != null) ? json["productCode"].Value<string>() : null;
        		string licenseCode = (json["licenseCode"] != null) ? json["licenseCode"].Value<string>() : null;
        		DateTime? createdDateUtc = JObjects.DateValue(json, "createdDate");
        		string licenseKey = (json["licenseKey"] != null) ? json["licenseKey"].Value<string>() : null;
        		string licenseKey3 = (json["licenseKey3"] != null) ? json["licenseKey3"].Value<string>() : null;
        		string licenseKey4 = (json["licenseKey4"] != null) ? json["licenseKey4"].Value<string>() : null;
        		string computerSerial = (json["computerSerial"] != null) ? json["computerSerial"].Value<string>() : null;
        		bool isTrial = json["isTrial"].Value<bool>();
        		long expirationTime = (json["expirationTime"] != null) ? json["expirationTime"].Value<long>() : (long)0;
        		DateTime? arq7UpdatesEndDate = JObjects.DateValue(json, "arq7UpdatesEndDate");
    
        		// Keys are stored encrypted and must be decrypted before IsValid, because the
        		// signature check parses them as hex; a decryption failure aborts the load with
        		// the error from Decrypt.
        		if (licenseKey != null) {
        		    licenseKey = PasswordCryptor.Shared.Decrypt(licenseKey, ref error);
        		    if (licenseKey == null) {
        		        return null;
        		    }
        		}
        		if (licenseKey3 != null) {
        		    licenseKey3 = PasswordCryptor.Shared.Decrypt(licenseKey3, ref error);
        		    if (licenseKey3 == null) {
        		        return null;
        		    }
        		}
        		if (licenseKey4 != null) {
        		    licenseKey4 = PasswordCryptor.Shared.Decrypt(licenseKey4, ref error);
        		    if (licenseKey4 == null) {
        		        return null;
        		    }
        		}
                
        		// Debug log...
        		string proComputerUUID = JObjects.StringValue(json, "proComputerUUID");
        		// Only the presence of licenseKey4 is logged, not its value.
        		if (proComputerUUID != null) {
        		    log.Info("ArqLicense from file: proComputerUUID=" + proComputerUUID + "; licenseKey4=" + (licenseKey4 != null ? "present" : "none"));
        		}
   
        		ArqLicense ret = default(ArqLicense);
        		// Legacy lifetime files go through the five-argument constructor, which drops
        		// every non-legacy field read above, including the decrypted license keys.
        		if (isLegacyLifetime) {
        		    ret = new ArqLicense(isLegacyLifetime, arq5ProductCode, arq5LicenseUser, arq5LicenseKey, computerSerial);
        		} else {
        		    ret = new ArqLicense(dataVersion,
                            emailAddress,
                            licenseType,
                            productCode,
                            licenseCode,
                            createdDateUtc,
                            licenseKey,
                            licenseKey3,
                            licenseKey4,
                            computerSerial,
                            isTrial,
                            expirationTime,
                            arq7UpdatesEndDate,
                            proComputerUUID);
        		}
        		// The signature check runs before returning, so this method never hands back an
        		// instance that failed verification.
        		if (!ret.IsValid(ref error)) {
        		    return null;
        		}
        		return ret;
        	} catch (Exception e) {
        		log.Debug(e);
        		error = new FError(GetErrorDomain(), (int)FErrorCode.ErrorCode_Generic, e.Message);
        		return null;
        	}
    	    }
        }
        
        
	    /// <summary>
	    /// A legacy lifetime license passes unless all three Arq5 values are set and the product
	    /// code contains "life"; only in that case must the legacy signature verify. Other licenses
	    /// have exactly one signature checked, preferring LicenseKey4, then LicenseKey3, then
	    /// LicenseKey.
	    /// </summary>
	    public bool IsValid(ref FError error) {
	        if (IsLegacyLifetime) {
	            // Check for Arq 5.x lifetime legacy license...
	            if (Arq5ProductCode != null && Arq5LicenseUser != null && Arq5LicenseKey != null) {
	                if (Arq5ProductCode.Contains("life")) {
	                    if (!VerifyLegacyLicense(Arq5ProductCode, Arq5LicenseUser, Arq5LicenseKey)) {
	                        error = new FError(GetErrorDomain(), (int)FErrorCode.ErrorCode_Generic, "invalid legacy lifetime license code");
	                        return false;
	                    }
	                }
	            }
	        } else {
    	        // Rebuild the "string to sign" (StringToSignV4)...
    	        if (LicenseKey4 != null) {
    	            // Creation time enters the signed string as whole seconds since 1970, or 0
    	            // when absent; the string must match what was signed exactly, so any
    	            // formatting change here breaks verification.
    	            long createdDateUtcTime = 0;
    	            if (CreatedDateUtc != null) {
    		            createdDateUtcTime = (long)Dates.TimeIntervalSince1970(CreatedDateUtc.Value);
    	            }
    	            // With a ProComputerUUID the fixed value 8640000000000 is signed in place of a
    	            // real date; without one, Arq7UpdatesEndDateUtc must be set because .Value is
    	            // read directly.
    	            long updateEndDateTime = 8640000000000L;
    	            if (ProComputerUUID == null) {
    		            updateEndDateTime = (long)Dates.TimeIntervalSince1970(Arq7UpdatesEndDateUtc.Value);
                    }
    
                    // For example, product "p", license code "c", serial "s", paid, expiration 0,
                    // created 100, data version 3 and end time 200 give "p:c:s:PAID:0:100:3:200";
                    // a null ComputerSerial formats as an empty field.
                    string sts = string.Format("{0}:{1}:{2}:{3}:{4}:{5}:{6}:{7}",	ProductCode != null ? ProductCode : "",
                            LicenseCode != null ? LicenseCode : "",
                            ComputerSerial,
                            IsTrial ? "TRIAL" : "PAID",
                            ExpirationTime,
                            createdDateUtcTime,
                            DataVersion,
                            updateEndDateTime);
                    // The UUID is appended as a ninth field only when present, so licenses without
                    // it are signed over eight fields.
                    if (ProComputerUUID != null) {
                        sts += ":" + ProComputerUUID;
                    }
        
                    if (!ValidateLicenseKeyString(LicenseKey4, sts, ref error)) {
            		    return false;
            	    }
                } else if (LicenseKey3 != null) {
    	            long createdDateUtcTime = 0;
    	            if (CreatedDateUtc != null) {
    		            createdDateUtcTime = (long)Dates.TimeIntervalSince1970(CreatedDateUtc.Value);
    	            }
    
                    // The LicenseKey3 format is the first six fields of the LicenseKey4 string,
                    // without data version, end date or UUID.
                    string sts = string.Format("{0}:{1}:{2}:{3}:{4}:{5}",	ProductCode != null ? ProductCode : "",
                            LicenseCode != null ? LicenseCode : "",
                            ComputerSerial,
                            IsTrial ? "TRIAL" : "PAID",
                            ExpirationTime,
                            createdDateUtcTime);
        
                    if (!ValidateLicenseKeyString(LicenseKey3, sts, ref error)) {
            		    return false;
            	    }
                } else {
    	            // The oldest format uses LicenseType instead of ProductCode and leaves out the
    	            // creation time.
    	            string sts = string.Format("{0}:{1}:{2}:{3}:{4}",	LicenseType != null ? LicenseType : "",
                            LicenseCode != null ? LicenseCode : "",
                            ComputerSerial,
                            IsTrial ? "TRIAL" : "PAID",
                            ExpirationTime);
    	            if (!ValidateLicenseKeyString(LicenseKey, sts, ref error)) {
            		    return false;
            	    }
                }
            }
	        return true;
	    }

        /// <summary>
        /// Only a license with an updates end date can be incompatible; without one this returns
        /// true. A build dated on the end date or up to two days after it is still accepted.
        /// </summary>
        public bool IsCompatibleWithProductVersion(ref FError error) {
            if (Arq7UpdatesEndDateUtc != null) {
		        DateTime productDate = BuildDate.FenneDorBuildDate;
		        DateTime updatesEndDate = Arq7UpdatesEndDateUtc.Value;
    
		        // Give 2 days wiggle room...
		        try {
		            // AddDays throws ArgumentOutOfRangeException near DateTime.MaxValue; that
		            // exception is swallowed and the unshifted date is compared instead.
		            updatesEndDate = updatesEndDate.AddDays(2);
		        } catch (Exception) {}
    
		        if (productDate > updatesEndDate) {
			        log.Debug("product date " + productDate.ToString() + " is later than license's updates end date " + Arq7UpdatesEndDateUtc.Value.ToString());
			        string desc = "This version of Arq is not included with your license " + LicenseCode + ". Either renew your license or download an older version of Arq.";
			        error = new FError(GetErrorDomain(), (int)FErrorCode.ErrorCode_License_NotCompatibleWithVersion, desc);
			        error.UserInfo.Put("licenseCode", LicenseCode);
			        return false;
		        }
    	    }
    	    return true;
        }
	    
	    /// <summary>
	    /// The license key is the hex form of an RSA signature. It is decoded to bytes and verified
	    /// against the UTF-8 bytes of the rebuilt string, using SHA-256 with PKCS #1 v1.5 padding
	    /// and the embedded public key. A hex decoding failure returns false with the error from
	    /// HexStringToByteArray; a mismatch sets a Generic "Invalid license key" error.
	    /// </summary>
	    private static bool ValidateLicenseKeyString(string theLicenseKey, string theStringToSign, ref FError error) {
            byte[] sigBytes = Strings.HexStringToByteArray(theLicenseKey, ref error);
		    if (sigBytes == null) {
			    return false;
		    }
		    byte[] stringToSign = System.Text.Encoding.UTF8.GetBytes(theStringToSign);
		    log.Debug("stringToSign: " + theStringToSign);
		    log.Debug("licenseKey: " + (theLicenseKey != null ? "present" : "none"));
    
		    // A new provider is built from the PEM constant on each call and disposed by the using
		    // block after the check.
		    using (RSACryptoServiceProvider csp = TorroRia.opensslkey.DecodeX509PublicKey(TorroRia.opensslkey.DecodeOpenSSLPublicKey(PUBLIC_KEY_BASE64))) {
			    string oid = System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256");
			    if (!csp.VerifyData(stringToSign, oid, sigBytes)) {
                    error = new FError(GetErrorDomain(), (int)FErrorCode.ErrorCode_Generic, "Invalid license key");
				    return false;
			    }
		    }
		    return true;
	    }
        
        // For new Arq5 license with license code...    
        public ArqLicense(int theDataVersion,
	        string theEmailAddress,
	        string theLicenseType,
	        string theProductCode,
	        string theLicenseCode,
	        DateTime? theCreatedDateUtc,
	        string theLicenseKey,
	        string theLicenseKey3,
	        string theLicenseKey4,
	        string theComputerSerial,
	        bool theIsTrial,
	        long theExpirationTime,
	        DateTime? theArq7UpdatesEndDateUtc,
	        string theProComputerUUID) {
	        DataVersion = theDataVersion;
	        // Forcing false here sends IsValid down the signed-key path; the Arq5 fields stay null
	        // and are left out by ToJSON.
	        IsLegacyLifetime = false;
	        EmailAddress = theEmailAddress;
	        LicenseType = theLicenseType;
	        ProductCode = theProductCode;
	        LicenseCode = theLicenseCode;
	        CreatedDateUtc = theCreatedDateUtc;
	        LicenseKey = theLicenseKey;
	        LicenseKey3 = theLicenseKey3;
	        LicenseKey4 = theLicenseKey4;
	        ComputerSerial = theComputerSerial;
	        IsTrial = theIsTrial;
	        ExpirationTime = theExpirationTime;
	        Arq7UpdatesEndDateUtc = theArq7UpdatesEndDateUtc;
	        ProComputerUUID = theProComputerUUID;
        }
    
        // For legacy Arq5 lifetime license...    
        public ArqLicense(bool theIsLegacyLifetime,
	        string theArq5ProductCode,
	        string theArq5LicenseUser,
	        string theArq5LicenseKey,
	        string theComputerSerial) {
	        // IsLegacyLifetime is set to true whatever the argument; DataVersion stays 0 and
	        // IsTrial false, and ToJSON writes those defaults for legacy licenses.
	        IsLegacyLifetime = true;
	        Arq5ProductCode = theArq5ProductCode;
	        Arq5LicenseUser = theArq5LicenseUser;
	        Arq5LicenseKey = theArq5LicenseKey;
	        ComputerSerial = theComputerSerial;
        }
    
        /// <summary>
        /// All setters are private, so values are fixed by the constructors.
        /// </summary>
        public int DataVersion {get; private set;}
        public bool IsLegacyLifetime  {get; private set;}
        public string Arq5ProductCode  {get; private set;}
        public string Arq5LicenseUser  {get; private set;}
        public string Arq5LicenseKey  {get; private set;}
        public string EmailAddress  {get; private set;}
        public string LicenseType  {get; private set;}
        public string ProductCode  {get; private set;}
        public string LicenseCode  {get; private set;}
        public DateTime? CreatedDateUtc  {get; private set;}
        public string LicenseKey  {get; private set;}
        public string LicenseKey3  {get; private set;}
        public string LicenseKey4  {get; private set;}
        public string ComputerSerial  {get; private set;}
	    public bool IsTrial  {get; private set;}
        public long ExpirationTime  {get; private set;}
        public DateTime? Arq7UpdatesEndDateUtc  {get; private set;}
        public string ProComputerUUID  {get; private set;}
        
        /// <summary>
        /// Builds the dictionary that Save serialises and NewFromLocalFile reads back, using the
        /// same key names. Null strings are omitted, while dataVersion, isLegacyLifetime, isTrial
        /// and expirationTime are always written. Returns null if any key encryption fails, with
        /// the error from Encrypt.
        /// </summary>
        public Dictionary<string, Object> ToJSON(ref FError error) {
    	    Dictionary<string, Object> d = new Dictionary<string, Object>();
    	    d.Add("dataVersion", DataVersion);
    	    d.Add("isLegacyLifetime", IsLegacyLifetime);
    	    if (Arq5ProductCode != null) {
    	        d.Add("arq5ProductCode", Arq5ProductCode);
    	    }
    	    if (Arq5LicenseUser != null) {
    	        d.Add("arq5LicenseUser", Arq5LicenseUser);
    	    }
    	    if (Arq5LicenseKey != null) {
    	        d.Add("arq5LicenseKey", Arq5LicenseKey);
    	    }
    	    if (EmailAddress != null) {
    		    d.Add("emailAddress", EmailAddress);
    	    }
    	    if (LicenseType != null) {
    		    d.Add("licenseType", LicenseType);
    	    }
    	    if (ProductCode != null) {
    		    d.Add("productCode", ProductCode);
    	    }
    	    if (LicenseCode != null) {
    		    d.Add("licenseCode", LicenseCode);
    	    }
    	    Dictionaries.SetDate(d, "createdDate", CreatedDateUtc);
    	    
    	    if (LicenseKey != null) {
    		    // Keys are encrypted with the same PasswordCryptor that NewFromLocalFile uses to
    		    // decrypt them, so the plain values never reach the dictionary.
    		    string encryptedLicenseKey = PasswordCryptor.Shared.Encrypt(LicenseKey, ref error);
    		    if (encryptedLicenseKey == null) {
        		    return null;
    		    }
    		    d.Add("licenseKey", encryptedLicenseKey);
    	    }
    	    if (LicenseKey3 != null) {
    		    string encryptedLicenseKey3 = PasswordCryptor.Shared.Encrypt(LicenseKey3, ref error);
    		    if (encryptedLicenseKey3 == null) {
        		    return null;    		        
    		    }
    		    d.Add("licenseKey3", encryptedLicenseKey3);
    	    }
    	    if (LicenseKey4 != null) {
    		    string encryptedLicenseKey4 = PasswordCryptor.Shared.Encrypt(LicenseKey4, ref error);
    		    if (encryptedLicenseKey4 == null) {
        		    return null;
    		    }
    		    d.Add("licenseKey4", encryptedLicenseKey4);
    	    }
    	    
    	    if (ComputerSerial != null) {
    		    d.Add("computerSerial", ComputerSerial);
    	    }
    	    d.Add("isTrial", IsTrial);
    	    d.Add("expirationTime", ExpirationTime);
    	    Dictionaries.SetDate(d, "arq7UpdatesEndDate", Arq7UpdatesEndDateUtc);
    	    if (ProComputerUUID != null) {
    	        d["proComputerUUID"] = ProComputerUUID;
    	    }
    	    return d;
        }
        
    	/// <summary>
    	/// Serialises the ToJSON output as indented UTF-8 JSON and hands it to
    	/// WriteDataAtomicallyToFile together with the containing directory. A null from ToJSON or
    	/// a failed write returns false with that step's error. Exceptions become a Generic error
    	/// prefixed with "Error saving license information".
    	/// </summary>
    	public bool Save(ref FError error) {
    		try {
    			Dictionary<string, object> json = ToJSON(ref error);
    			if (json == null) {
    				return false;
    			}
    		    if (ProComputerUUID != null) {
    			    log.Info("ArqLicense.Save: proComputerUUID=" + ProComputerUUID + "; licenseKey4=" + (LicenseKey4 != null ? "present" : "none"));
    		    }
    			byte[] jsonData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json, Formatting.Indented));
    			string path = Path();
    			if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(path), jsonData, "Arq license JSON", path, ref error)) {
    				return false;
    			}    
    		} catch (Exception e) {
    			error = new FError(GetErrorDomain(), (int)FErrorCode.ErrorCode_Generic, "Error saving license information: "+e.Message);
				return false;
    		}
    		return true;
    	}
    
	    /// <summary>
	    /// Private parameterless constructor; outside code must use one of the two public
	    /// constructors or NewFromLocalFile.
	    /// </summary>
	    ArqLicense() {
	    }
	
	    private static string GetErrorDomain() {
		    return "ArqLicenseErrorDomain";
	    }
	
	    /// <summary>
	    /// This one fixed location is shared by load, save and delete, joined with '/' onto
	    /// ApplicationSupportDir.
	    /// </summary>
	    private static string Path() {
            return (FenneDorConstants.Shared.ApplicationSupportDir + "/license.json");
	    }

	    static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Expects a 260-character key: the first 256 hex characters decode to a 128-byte signature
        /// and the last 4 to a two-byte index. The signed text is licenseUser, " // ", productCode,
        /// a space and the index in decimal, verified with SHA-1 against the embedded modulus and
        /// exponent. Product codes not starting with "arq5" are rejected before any parsing.
        /// </summary>
        public static bool VerifyLegacyLicense(string productCode, string licenseUser, string licenseKey) {
    	    if (licenseKey == null || licenseKey.Length != 260) {
			    log.Debug("invalid license key");
    	        return false;
    	    }

            if (productCode == null || !productCode.StartsWith("arq5")) {
                return false;
            }

            // One shared err records whichever parse fails; it is only logged, since the method
            // reports a bool.
            FError err = null;
            byte[] sigBytes = Strings.HexStringToByteArray(licenseKey.Substring(0, 256), ref err);
            if (sigBytes == null) {
                log.Error("failed to parse signature: " + (err?.ToString()));
                return false;
            }
            byte[] indexBytes = Strings.HexStringToByteArray(licenseKey.Substring(256), ref err);
            if (indexBytes == null) {
                log.Error("failed to parse key index: " + (err?.ToString()));
                return false;
            }
            if (indexBytes.Length != 2) {
                log.Error("failed to parse 2 bytes for key index");
                return false;
            }
            // The index is big-endian: trailing hex "0102" gives bytes 1 and 2, so index = (1 <<
            // 8) + 2 = 258. For user "u" and product "arq5life" the signed text is then "u //
            // arq5life 258".
            int index = (indexBytes[0] << 8) + indexBytes[1];
            string stringToSign = licenseUser + " // " + productCode + " " + index;

            byte[] n = Strings.HexStringToByteArray("A4DE835A8DB8CE5A08019C8922FA27F7AB63954462EDFDDF7A6BCB1E08C5E5D6BF4A3F32E0E8C1D0E99CFC95B66A1DD0F747699047AB9E08BAF61B748B9177CBA3FB902F1AE99DA334FBE013FD2FE99BF731993E1C0F1688C473250AA428E7AA68CC5DCD74607B52E0401AC71A4427E0036EE67A920C28979A750787119DC893", ref err);
            if (n == null) {
                log.Error("failed to parse n: " + (err?.ToString()));
                return false;
            }
            byte[] e = Strings.HexStringToByteArray("010001", ref err);
            if (e == null) {
                log.Error("failed to parse e: " + (err?.ToString()));
                return false;
            }
             
            RSAParameters p = new RSAParameters();
            p.Modulus = n;
            p.Exponent = e;
            // A fresh provider imports only the public modulus and exponent, so it can verify but
            // not sign; it is disposed on return.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                rsa.ImportParameters(p);
     
                bool ret = rsa.VerifyData(Encoding.UTF8.GetBytes(stringToSign), CryptoConfig.MapNameToOID("SHA1"), sigBytes);
                if (!ret) {
                    log.Debug("failed to verify signature");
                }
                return ret;
            }
        }
    }
}

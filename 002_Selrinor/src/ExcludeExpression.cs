/*
 * Compiles one exclude rule and tests paths against it. A user regex is compiled
 * case-insensitively. A wildcard string is uppercased and classified once into a prefix, suffix,
 * substring, exact or regex test, with the wildcard stars stripped from the stored value.
 * MatchesUppercaseRealPathUppercaseFilename then picks its input by that classification: regexes
 * test the Windows path, wildcards containing a slash test the real path, and the rest test only
 * the filename. Non-regex comparisons are case-sensitive against the uppercase value, so inputs
 * must already be uppercased.
 */
using System;
using System.Text.RegularExpressions;
using System.Reflection;

using log4net;
using log4net.Config;

namespace Selrinor {
    public class ExcludeExpression {
        public static ExcludeExpression NewWithWildcardString ( string theString ) {
            return new ExcludeExpression().InitWithWildcardString ( theString );
        }

        public static ExcludeExpression NewWithRegex ( string theString, ref FError error ) {
            return new ExcludeExpression().InitWithRegex ( theString, ref error );
        }

        public string GetErrorDomain() {
            return "ExcludeExpressionErrorDomain";
        }

        /// <summary>
        /// Any exception during regex matching is logged and counted as no match.
        /// </summary>
        public bool MatchesUppercaseRealPathUppercaseFilename ( string theRealPathUppercase, string theFilenameUppercase, string theWindowsPathUppercase ) {
            if ( _type == ExcludeExpressionType.kExcludeTypeRegex ) {
                try {
                    return _regex.Matches ( theWindowsPathUppercase ).Count > 0;
                } catch ( Exception e ) {
                    log.Error ( "regex exclude expression exception: " + e.Message );
                    return false;
                }
            } else {
                if ( _containsSlash ) {
                    if ( _type == ExcludeExpressionType.kExcludeTypeStartsWith ) {
                        if ( theRealPathUppercase.StartsWith ( _uppercaseStringValue ) ) {
                            return true;
                        }
                    } else if ( _type == ExcludeExpressionType.kExcludeTypeEndsWith ) {
                        if ( theRealPathUppercase.EndsWith ( _uppercaseStringValue ) ) {
                            return true;
                        }
                    } else if ( _type == ExcludeExpressionType.kExcludeTypeContains ) {
                        if ( theRealPathUppercase.Contains ( _uppercaseStringValue ) ) {
                            return true;
                        }
                    } else {
                        // kExcludeTypeNoWildcard
                        if ( _isFullPath ) {
                            if ( theRealPathUppercase.Equals ( _uppercaseStringValue ) ) {
                                return true;
                            }
                            if ( theRealPathUppercase.StartsWith ( _uppercaseStringValueSlashed ) ) {
                                return true;
                            }
                        } else {
                            if ( theRealPathUppercase.EndsWith ( _uppercaseStringValue ) ) {
                                return true;
                            }
                        }
                    }
                } else {
                    // Filename only
                    if ( _type == ExcludeExpressionType.kExcludeTypeStartsWith ) {
                        if ( theFilenameUppercase.StartsWith ( _uppercaseStringValue ) ) {
                            return true;
                        }
                    } else if ( _type == ExcludeExpressionType.kExcludeTypeEndsWith ) {
                        if ( theFilenameUppercase.EndsWith ( _uppercaseStringValue ) ) {
                            return true;
                        }
                    } else if ( _type == ExcludeExpressionType.kExcludeTypeContains ) {
                        if ( theFilenameUppercase.Contains ( _uppercaseStringValue ) ) {
                            return true;
                        }
                    } else {
                        // kExcludeTypeNoWildcard
                        if ( theFilenameUppercase.Equals ( _uppercaseStringValue ) ) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        private ExcludeExpression() {
        }

        private ExcludeExpression InitWithWildcardString ( string theString ) {
            // A leading "/<letter>/" or "//server/share" marks the string as a full path.
            Regex localVolumeRe = new Regex(@"^/(\w)/");
            Regex uncVolumeRe = new Regex(@"^//([^/]+)/([^/]+)");

            _uppercaseStringValue = theString.ToUpper();
            _isFullPath = localVolumeRe.Match(theString).Success || uncVolumeRe.Match(theString).Success;
            _startsWithSlash = _uppercaseStringValue.StartsWith ( "/" );
            _containsSlash = _uppercaseStringValue.Contains ( "/" );

            // Order matters: any "?" forces a regex; a single "*" at both ends, at the end only,
            // or at the start only gives Contains, StartsWith or EndsWith with the stars removed;
            // any other "*" forces a regex; no wildcard gives an exact test. So "*.TMP" becomes
            // EndsWith ".TMP", "*CACHE*" Contains "CACHE", and a lone "*" StartsWith "", which
            // matches every name.
            if ( _uppercaseStringValue.Contains ( "?" ) ) {
                _type = ExcludeExpressionType.kExcludeTypeRegex;
                _regex = new Regex ( WildcardStringToRegexString(_uppercaseStringValue) );
            } else if ( _uppercaseStringValue.Length >= 2 && _uppercaseStringValue.StartsWith ( "*" ) && _uppercaseStringValue.EndsWith ( "*" ) && !_uppercaseStringValue.Substring ( 1, _uppercaseStringValue.Length-2 ).Contains ( "*" ) ) {
                _type = ExcludeExpressionType.kExcludeTypeContains;
                _uppercaseStringValue = _uppercaseStringValue.Substring ( 1, _uppercaseStringValue.Length-2 );
            } else if ( _uppercaseStringValue.EndsWith ( "*" ) && !_uppercaseStringValue.Substring ( 0, _uppercaseStringValue.Length-1 ).Contains ( "*" ) ) {
                _type = ExcludeExpressionType.kExcludeTypeStartsWith;
                _uppercaseStringValue = _uppercaseStringValue.Substring ( 0, _uppercaseStringValue.Length-1 );
            } else if ( _uppercaseStringValue.StartsWith ( "*" ) && !_uppercaseStringValue.Substring ( 1 ).Contains ( "*" ) ) {
                _type = ExcludeExpressionType.kExcludeTypeEndsWith;
                _uppercaseStringValue = _uppercaseStringValue.Substring ( 1 );
            } else if ( _uppercaseStringValue.Contains ( "*" ) ) {
                _type = ExcludeExpressionType.kExcludeTypeRegex;
                _regex = new Regex ( WildcardStringToRegexString ( _uppercaseStringValue ) );
            } else {
                _type = ExcludeExpressionType.kExcludeTypeNoWildcard;
            }

            // Computed after the stars are stripped; only the exact full-path test reads it.
            _uppercaseStringValueSlashed = Strings.Slashed ( _uppercaseStringValue );

            return this;
        }

        /// <summary>
        /// Anchors at the start or after a separator and at the end, maps "/" to a backslash to
        /// match Windows paths, and turns "*" into a run and "?" into one any-character, which
        /// cannot cross a separator when the wildcard has no slash. For example "A?.TXT" becomes
        /// (?:^|[\\/])A[^\\/]\.TXT$.
        /// </summary>
        private string WildcardStringToRegexString ( string theWildcardString ) {
            string anyChar = _containsSlash ? "." : "[^\\\\/]";
            return "(?:^|[\\\\/])" + Regex.Escape ( theWildcardString ).Replace("\\\\", "\\\\").Replace ( "/", "\\\\" ).Replace("\\*", anyChar + "*").Replace("\\?", anyChar) + "$";
        }

        /// <summary>
        /// A user regex is used as given, case-insensitive and unanchored; a compile failure
        /// returns null with error set.
        /// </summary>
        private ExcludeExpression InitWithRegex ( string theString, ref FError error ) {
            _type = ExcludeExpressionType.kExcludeTypeRegex;
            try {
                _regex = new Regex ( theString, RegexOptions.IgnoreCase );
            } catch ( Exception e ) {
                error = new FError ( this.GetErrorDomain(), -1, e.Message );
                return null;
            }
            return this;
        }

        private ExcludeExpressionType _type;
        private Regex _regex;
        /// <summary>
        /// Wildcard text uppercased, with the leading and/or trailing "*" removed for the Contains,
        /// StartsWith and EndsWith types.
        /// </summary>
        private string _uppercaseStringValue;
        private string _uppercaseStringValueSlashed;
        private bool _isFullPath;
        private bool _startsWithSlash;
        /// <summary>
        /// Decides whether non-regex tests use the real path or only the filename, and whether
        /// wildcard characters may cross separators.
        /// </summary>
        private bool _containsSlash;
        private static readonly ILog log = LogManager.GetLogger ( MethodBase.GetCurrentMethod().DeclaringType );
    }

}

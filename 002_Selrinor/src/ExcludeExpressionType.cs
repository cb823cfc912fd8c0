/*
 * Ways an exclusion expression can match: regex, prefix, suffix, substring or no wildcard.
 */
namespace Selrinor
{
    public enum ExcludeExpressionType
    {
        kExcludeTypeRegex,
        kExcludeTypeStartsWith,
        kExcludeTypeEndsWith,
        kExcludeTypeContains,
        kExcludeTypeNoWildcard,
    }
}

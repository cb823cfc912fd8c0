/*
 * Property-list node kinds given as distinct single-bit values from 1 to 32, plus an accessor for
 * a node's kind.
 */
namespace Selrinor
{
    public enum PListNodeType
    {
        PLN_INTEGER = 1,
        PLN_STRING = 1 << 1,
        PLN_BOOLEAN = 1 << 2,
        PLN_REAL = 1 << 3,
        PLN_ARRAY = 1 << 4,
        PLN_DICT = 1 << 5
    }

    public interface PListNode
    {
        PListNodeType GetNodeType();
    }
}

/*
 * Declares a class with only an empty constructor and no state.
 */
using log4net;

namespace Selrinor
{
    public class UserNameCache
    {
        public UserNameCache()
        {
        }
    }
}

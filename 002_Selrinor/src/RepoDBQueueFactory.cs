/*
 * Declares a public class that has no fields, constructors or methods.
 */
using System.Collections.Concurrent;

namespace Selrinor
{
        public class RepoDBQueueFactory
        {
        }
}

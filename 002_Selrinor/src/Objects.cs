namespace Selrinor {
    public static class Objects {
        /// <summary>
        /// True when both are null or the first equals the second.
        /// </summary>
        public static bool AreEqual(object theFirst, object theSecond) {
            if (theFirst == null) {
                return theSecond == null;
            }
            return theFirst.Equals(theSecond);
        }
    }
}

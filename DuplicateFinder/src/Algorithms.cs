using System;
using System.Security.Cryptography;

namespace DuplicateFinder
{
    /// <summary>
    /// Hash algorithms for GetHashFromFile.
    /// </summary>
    public static class Algorithms
    {
        /// <summary>
        /// A new instance on every call, since a HashAlgorithm is not safe to share between threads.
        /// </summary>
        public static HashAlgorithm SHA256
        {
            get { return System.Security.Cryptography.SHA256.Create(); }
        }
    }
}

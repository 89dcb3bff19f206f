// Stand-in for the vendor framework's core library (Torritix.Asimov.FrameworkCore and its
// Utility part): the service exceptions, the timeout helper, the machine's paths and the string
// and secret helpers. The machine folder is TORRITIX_HOME, else the running program's base directory.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.Asimov.FrameworkCore
{
    public class ServiceBlockedException : Exception
    {
        public ServiceBlockedException(string message) : base(message)
        {
        }
    }

    public class ServiceBusyException : Exception
    {
        public ServiceBusyException(string message) : base(message)
        {
        }
    }

    public class RebootPendingException : Exception
    {
        public RebootPendingException(string message) : base(message)
        {
        }
    }

    public class SelfUpdateException : Exception
    {
        public SelfUpdateException(string message) : base(message)
        {
        }
    }

    public class ChainedUpdateException : Exception
    {
        public ChainedUpdateException(string message) : base(message)
        {
        }
    }

    public class ServiceDisabledException : Exception
    {
    }

    public class ServiceNotInstalledException : Exception
    {
    }

    /// <summary>
    /// Shares one total timeout among several waits in turn.
    /// </summary>
    public class MultiPartTimeout
    {
        private readonly TimeSpan _Total;
        private readonly Stopwatch _Elapsed = Stopwatch.StartNew();

        public MultiPartTimeout(TimeSpan total)
        {
            _Total = total;
        }

        /// <summary>
        /// What is left of the total since this object was made, never less than zero.
        /// </summary>
        public TimeSpan Next()
        {
            TimeSpan left = _Total - _Elapsed.Elapsed;
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
    }
}

namespace Torritix.Asimov.FrameworkCore.Utility
{
    public static class FilePathUtility
    {
        /// <summary>
        /// The machine folder: TORRITIX_HOME, else the running program's base directory.
        /// </summary>
        internal static string Home
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("TORRITIX_HOME");
                return string.IsNullOrEmpty(home) ? AppContext.BaseDirectory : home;
            }
        }

        public static string LogPath
        {
            get { return Path.Combine(Home, "Logs"); }
        }
    }

    public static class StringExtensions
    {
        private const string UserNameMask = "****";

        /// <summary>
        /// A line break for a non-empty string; the string itself otherwise.
        /// </summary>
        public static string InsertNewlineIfStringNotNullOrEmpty(this string text)
        {
            return string.IsNullOrEmpty(text) ? text : Environment.NewLine;
        }

        /// <summary>
        /// Drops control characters other than CR, LF and tab.
        /// </summary>
        public static string SanitizeString(this string text)
        {
            return text == null ? null : new string(text.Where(c => !char.IsControl(c) || c == '\r' || c == '\n' || c == '\t').ToArray());
        }

        /// <summary>
        /// Replaces each of the user names, ignoring case, with a mask.
        /// </summary>
        public static string ObfuscateUserName(this string text, IEnumerable<string> userNames)
        {
            if (text == null || userNames == null)
            {
                return text;
            }
            foreach (string userName in userNames.Where(name => !string.IsNullOrEmpty(name)))
            {
                text = text.Replace(userName, UserNameMask, StringComparison.OrdinalIgnoreCase);
            }
            return text;
        }
    }

    public static class SecureStringUtil
    {
        public static string ConvertSecureStringToString(SecureString secureString)
        {
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            try
            {
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(text);
            }
        }
    }

    public static class BlobHelper
    {
        /// <summary>
        /// Encrypts the password with AES under the SHA-256 of key; gives base64 of the IV and the
        /// cipher text.
        /// </summary>
        public static string CreateBlob(string password, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                byte[] cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes(password), aes.IV);
                return Convert.ToBase64String(aes.IV.Concat(cipherText).ToArray());
            }
        }
    }
}

// Stand-in for the QLicense library, which no package registry serves. It holds only what
// DuplicateFinderLicense uses: the record's base class, its enums, the display attribute and the
// machine UID. It makes, parses and signs no keys.
using System;
using System.Security.Cryptography;
using System.Text;

namespace QLicense
{
    /// <summary>
    /// The base of an application's licence record; the application adds its own check.
    /// </summary>
    public abstract class LicenseEntity
    {
        public string AppName { get; set; }
        public string UID { get; set; }
        public LicenseType Type { get; set; }

        public abstract LicenseStatus DoExtraValidation(out string validationMsg);
    }

    /// <summary>
    /// No member is zero, so a record whose type was never set is of neither type.
    /// </summary>
    public enum LicenseType
    {
        Normal = 1,
        Volume = 2
    }

    public enum LicenseStatus
    {
        Valid,
        NotForThisUser,
        Corrupt,
        Expired
    }

    /// <summary>
    /// Marks a property to be shown, under the given name, among the licence details.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ShowInLicenseInfoAttribute : Attribute
    {
        public ShowInLicenseInfoAttribute(bool showInLicenseInfo, string displayAs)
        {
        }
    }

    public static class LicenseHandler
    {
        /// <summary>
        /// A UID for this machine and the given application: the upper-case SHA-256 of both names.
        /// </summary>
        public static string GenerateUID(string appName)
        {
            byte[] id = Encoding.UTF8.GetBytes(Environment.MachineName + "|" + appName);
            return Convert.ToHexString(SHA256.HashData(id));
        }
    }
}

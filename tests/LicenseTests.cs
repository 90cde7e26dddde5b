/*
 * Checks DuplicateFinderLicense. Its validation result depends on the licence type, on whether the
 * UID was made for this machine and app, and on whether the expiry date has passed. Its text form
 * must carry the client Guid and the expiry date.
 */
using System;
using QLicense;
using Xunit;

namespace DuplicateFinder.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// Expiry outranks the other checks: an expired licence reports Expired even with an unset
        /// type and a foreign UID. A Volume licence stays valid with a foreign UID, while type 0 is
        /// Corrupt.
        /// </summary>
        [Theory]
        [InlineData(LicenseType.Normal, true, 1, LicenseStatus.Valid)]
        [InlineData(LicenseType.Normal, false, 1, LicenseStatus.NotForThisUser)]
        [InlineData(LicenseType.Volume, false, 1, LicenseStatus.Valid)]
        [InlineData((LicenseType)0, true, 1, LicenseStatus.Corrupt)]
        [InlineData(LicenseType.Normal, true, -1, LicenseStatus.Expired)]
        [InlineData((LicenseType)0, false, -1, LicenseStatus.Expired)]
        public void ValidationFollowsTypeMachineAndExpiry(LicenseType type, bool thisMachine, int yearsToExpiry, LicenseStatus expected)
        {
            DuplicateFinderLicense.DuplicateFinderLicense license = new DuplicateFinderLicense.DuplicateFinderLicense
            {
                Type = type,
                ExpiryDate = DateTime.UtcNow.AddYears(yearsToExpiry)
            };
            // GenerateUID hashes the machine name together with the app name, so a UID made for
            // "Another App" never matches this licence's own.
            license.UID = thisMachine ? LicenseHandler.GenerateUID(license.AppName) : LicenseHandler.GenerateUID("Another App");

            Assert.Equal(expected, license.DoExtraValidation(out string message));
            Assert.False(string.IsNullOrEmpty(message));
        }

        [Fact]
        public void TextHoldsClientIdAndExpiryDate()
        {
            Guid client = Guid.NewGuid();
            DuplicateFinderLicense.DuplicateFinderLicense license = new DuplicateFinderLicense.DuplicateFinderLicense(client) { ExpiryDate = new DateTime(2030, 1, 2) };

            string text = license.ToText();

            Assert.Contains("\"Guid\": \"" + client + "\"", text);
            // A date with no time part and an unspecified Kind is expected in round-trip form with
            // a zero time and no offset.
            Assert.Contains("\"ExpiryDate\": \"2030-01-02T00:00:00\"", text);
        }
    }
}

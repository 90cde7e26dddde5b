/*
 * Defines the Duplicate Finder license, a QLicense.LicenseEntity that adds a client ID and an
 * expiry date. DoExtraValidation first checks the license type, then checks expiry, and reports
 * the result both as a status and as a message. ToText writes the license out as indented JSON.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using QLicense;

namespace DuplicateFinderLicense
{
    public class DuplicateFinderLicense : QLicense.LicenseEntity
    {
        [System.ComponentModel.DisplayName("Client ID")]
        [System.ComponentModel.Category("Client Details")]
        [XmlElement("ClientID")]
        [ShowInLicenseInfo(true, "Client ID")]
        public Guid Guid { get; set; }

        [System.ComponentModel.DisplayName("Expiry Date")]
        [System.ComponentModel.Category("License Options")]
        [XmlElement("ExpiryDate")]
        [ShowInLicenseInfo(true, "Expiry Date")]
        public DateTime ExpiryDate { get; set; }

        public DuplicateFinderLicense() 
        {
            AppName = "Duplicate Finder";
            // Each call makes a new random client ID, so to keep an existing ID use the other
            // constructor.
            Guid = Guid.NewGuid();
        }

        public DuplicateFinderLicense(Guid guid)
        {
            AppName = "Duplicate Finder";
            Guid = guid;
        }

        public override LicenseStatus DoExtraValidation(out string validationMsg)
        {
            LicenseStatus licstatus;

            switch (Type)
            {
                case LicenseType.Normal:
                    // A Normal license is valid only if its stored UID equals the one
                    // LicenseHandler generates for this AppName.
                    if (UID == LicenseHandler.GenerateUID(AppName))
                    {
                        validationMsg = "The license key is valid";
                        licstatus = LicenseStatus.Valid;
                    }
                    else
                    {
                        validationMsg = "The license is NOT for this copy!";
                        licstatus = LicenseStatus.NotForThisUser;
                    }
                    break;

                case LicenseType.Volume:
                    validationMsg = "The volume license key is valid";
                    licstatus = LicenseStatus.Valid;
                    break;

                // Any license type other than Normal or Volume is reported as Corrupt.
                default:
                    validationMsg = "The license is invalid";
                    licstatus = LicenseStatus.Corrupt;
                    break;
            }

            // This check runs last, so it overrides every earlier result. For example, a Volume
            // license dated yesterday returns Expired. An ExpiryDate that was never set is
            // DateTime.MinValue, so it always counts as expired. The comparison uses raw ticks
            // against UTC, so ExpiryDate should be stored as UTC.
            if (ExpiryDate.CompareTo(DateTime.UtcNow) < 0)
            {
                validationMsg = "The license key has expired";
                licstatus = LicenseStatus.Expired;
            }

            return licstatus;
        }

        /// <summary>
        /// Return the object as a formatted text.
        /// </summary>
        /// <returns>Formatted text</returns>
        public string ToText()
        {
            // Serializes every public property, including inherited ones.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public override string ToString()
        {
            // Returns only the app name. Use ToText to see the license contents.
            return "Duplicate Finder";
        }
    }
}

// Stand-in for the UC client's contacts (UC.Common.Contacts, UC.Common.Localization): contacts and E.164 numbers by area.
using PhoneNumbers;
using UC.Common.Localization;

namespace UC.Common.Localization
{
    /// <summary>A telephone area: its country calling code and region.</summary>
    public class Area
    {
        public Area(int countryCode, string regionCode)
        {
            CountryCode = countryCode;
            RegionCode = regionCode;
        }

        public int CountryCode { get; }
        public string RegionCode { get; }
    }
}

namespace UC.Common.Contacts
{
    public class ContactInfo
    {
        public ContactInfo(string tel, string name, string id = null)
        {
            Tel = tel;
            Name = name;
        }

        public string Tel { get; }
        public string Name { get; }
        public InternalContactInfo InternalInfo { get; set; }

        public class InternalContactInfo
        {
            public string Department { get; set; }
            public string Email { get; set; }
        }
    }

    public class Contact
    {
        protected Contact(ContactInfo info) { Info = info; }

        public ContactInfo Info { get; }
        public string Tel => Info.Tel;
        public string Name => Info.Name;
        public virtual string DialString => Tel;

        /// <summary>A number in E.164 form ("+" and digits) gives an external contact, anything else an internal one.</summary>
        public static Contact Create(ContactInfo info)
        {
            if (info.Tel != null && info.Tel.StartsWith("+"))
            {
                try
                {
                    return new ExternalContact(info, AreaProvider.Default.CreateNumber(info.Tel, null));
                }
                catch (NumberParseException)
                {
                }
            }

            return new Contact(info);
        }

        public override string ToString() => Name == null ? Tel : $"{Name} <{Tel}>";
    }

    public class ExternalContact : Contact
    {
        public ExternalContact(ContactInfo info, ExternalNumber number) : base(info) { Number = number; }

        public ExternalNumber Number { get; }
        public override string DialString => Number.E164;
    }

    public class ExternalNumber
    {
        public ExternalNumber(Area area, string e164)
        {
            Area = area;
            E164 = e164;
        }

        public Area Area { get; }
        public string E164 { get; }
    }

    public class AreaProvider
    {
        public static AreaProvider Default { get; } = new AreaProvider();

        /// <summary>The dial string as E.164, read in the given area when it has no country code of its own.</summary>
        public ExternalNumber CreateNumber(string dial, Area area)
        {
            var util = PhoneNumberUtil.GetInstance();
            var number = util.Parse(dial, area?.RegionCode ?? "ZZ");
            return new ExternalNumber(new Area(number.CountryCode, util.GetRegionCodeForCountryCode(number.CountryCode)),
                util.Format(number, PhoneNumberFormat.E164));
        }
    }
}

using Newtonsoft.Json;

namespace CyvaRa.Wow
{
    public class SpecProfile
    {
        public Specs Spec { get; set; }
        public CharacterProfile Character { get; set; }
        public SpecProfileSettings Options { get; set; }

        /// <remarks>This is only used to determine if two spec profiles would produce the same results.</remarks>
        public string ToCacheKey() => Character?.ToCacheKey();
        public void Validate(IWowDataRepository dataRepo)
        {
            if (Character != null)
            {
                Character.Validate(dataRepo);
                // Spec and the talent spec both come from SubSpec, so the three always agree after
                // validation.
                Spec = Character.Talents.Spec = Character.SubSpec.ToSpec(); // these are linked, we have already disambiguated
            }

            // Missing options are replaced with defaults before they are validated.
            if (Options == null)
                Options = new SpecProfileSettings();
            Options.Validate();
        }
    }
}

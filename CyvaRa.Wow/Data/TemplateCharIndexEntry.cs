/*
 * Index record for a saved character template. Its constructor copies the id from a profile
 * collection and the sub-spec from the active profile's character, and stores the caller's name,
 * description and version.
 */
namespace CyvaRa.Wow.Data
{
    public class TemplateCharIndexEntry
    {
        public int Version { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public SubSpecs SubSpec { get; set; }

        public TemplateCharIndexEntry()
        {
        }

        public TemplateCharIndexEntry(
            SpecProfileCollection profile,
            string name,
            string description,
            int version)
        {
            Version = version;
            Id = profile.Id;
            SubSpec = profile.ActiveProfile().Character.SubSpec;
            Name = name;
            Description = description;
        }
    }
}

/*
 * Flat summary of a SimSetup for listings. It copies the id, name, owner and timestamp, takes the
 * region, realm, character name and sub-spec from the active profile's character, and records
 * whether batch parameters exist. Version shows "multiple" when the batch lists versions, and
 * otherwise shows the main version.
 */
using System;

namespace CyvaRa.Wow.Simulator.Config
{
    public class SimSetupIndexEntry
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Username { get; set; }

        public DateTime LastUpdated { get; set; }

        public WowRegions Region { get; set; }

        public string Realm { get; set; }

        public string CharacterName { get; set; }

        public SubSpecs SubSpec { get; set; }

        public string Version { get; set; }

        public bool IsBatch { get; set; }

        public SimSetupIndexEntry()
        {

        }

        public SimSetupIndexEntry(SimSetup setup)
        {
            Id = setup.Id;
            Name = setup.Name;
            Username = setup.Username;
            LastUpdated = setup.LastUpdated;
            // Needs an active profile with a character; the setup's Parameters are read only when
            // it isn't a multi-version batch.
            var ar = setup.ProfileCollection.ActiveProfile().Character;
            Region = ar.Region;
            Realm = ar.Realm;
            CharacterName = ar.Name;
            SubSpec = ar.SubSpec;
            IsBatch = setup.BatchParameters != null;
            if (IsBatch && setup.BatchParameters.Versions?.Count > 0)
            {
                Version = "multiple";
            }
            else
            {
                Version = setup.Parameters.Version;
            }
        }
    }
}

/*
 * Builds a self-contained snapshot for one sim run. It takes a copy of the caller's setup with
 * version aliases resolved, plus every rotation, boss and version record that the setup refers to,
 * all read from the metadata repository. CreateAsync gathers the distinct rotation and boss names
 * from the main and batch parameters, fetches the version info, then runs the lookups and keys
 * each result by the name exactly as the setup writes it. A rotation or boss that can't be found
 * raises ChillFormatException. All edits go to the cloned setup, not to the one passed in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Config
{
    public class SimRunSetup
    {
        /// <summary>
        /// Comes from the settings, not from the setup's own parameters.
        /// </summary>
        public int SimVersion { get; set; }

        public SimSetup Setup { get; set; }

        public Dictionary<string, SimVersionIndexEntry> Versions { get; set; }

        public Dictionary<string, RotationJson> Rotations { get; set; }

        public Dictionary<string, BossJson> Bosses { get; set; }

        /// <summary>
        /// CreateAsync leaves this unset.
        /// </summary>
        public HashSet<string> ExtraItemIds { get; set; }

        /// <summary>
        /// Precondition: Parameters and an active profile with a character must be present, because
        /// both are dereferenced before any lookup runs.
        /// </summary>
        public static async Task<SimRunSetup> CreateAsync(SimSetup setup, ISimMetadataRepository simRepo, WowSettings settings)
        {
            var rv = new SimRunSetup
            {
                SimVersion = settings.SimVersion,
                Setup = JsonUtility.Clone(setup)
            };
            // From here on, every edit and both local lookup functions work on the clone, so the
            // caller's object keeps its original aliases.
            setup = rv.Setup;

            rv.Setup.Parameters.Version = settings.ResolveSimVersionAlias(setup.Parameters.Version);
            if (setup.BatchParameters?.Versions != null)
            {
                // Rebuilding the set also merges duplicates, e.g. two aliases that resolve to the
                // same id leave a single entry.
                setup.BatchParameters.Versions = new HashSet<string>(setup.BatchParameters.Versions.Select(x => settings.ResolveSimVersionAlias(x)));
            }

            /*Sim setup rotations may reference shared ones*/
            async Task<RotationJson> getRotation(string rotationName)
            {
                RotationJson rj;
                // A "share,<id>" name uses the text after the first comma as the shared id; with
                // "share,a,b" that id is "a".
                if (rotationName.StartsWith("share,"))
                {
                    SimRotationDescriptor descriptor = await simRepo.GetSharedRotationDescriptorAsync(rotationName.Split(',')[1]);
                    if (descriptor == null)
                    {
                        throw new ChillFormatException($"The referenced shared rotation '{rotationName.Split(',')[1]}' could not be found.");
                    }
                    // The shared descriptor gives the owner's username and rotation name, so the
                    // rotation is loaded from the owner, not from the setup's user.
                    rj = await simRepo.GetRotationAsync(descriptor.Username, descriptor.Name);
                }
                else
                {
                    rj = await simRepo.GetRotationAsync(setup.Username, rotationName);
                }
                if (rj == null)
                {
                    throw new ChillFormatException($"The referenced rotation '{rotationName}' could not be found.");
                }
                // Cloning before renaming leaves the repository's object untouched, and setting
                // Name to the reference string (e.g. "share,abc") makes it the dictionary key the
                // setup uses.
                rj = JsonUtility.Clone(rj);
                rj.Name = rotationName;
                return rj;
            }
            async Task<BossJson> getBoss(string bossName)
            {
                BossJson bj;
                if (bossName.StartsWith("share,"))
                {
                    // A missing shared boss comes back as an empty nullable; otherwise the boss is
                    // the Value of the returned pair.
                    var p = await simRepo.GetSharedBossAsync(null, bossName.Split(',')[1]);
                    if (!p.HasValue)
                    {
                        throw new ChillFormatException($"The referenced shared boss '{bossName.Split(',')[1]}' could not be found.");
                    }
                    bj = p.Value.Value;
                }
                else
                {
                    bj = await simRepo.GetBossAsync(setup.Username, bossName);
                }
                if (bj == null)
                {
                    throw new ChillFormatException($"The referenced boss '{bossName}' could not be found.");
                }
                bj = JsonUtility.Clone(bj);
                bj.Name = bossName;
                return bj;
            }

            rv.Versions = new Dictionary<string, SimVersionIndexEntry>(); // if we do this here, we don't have to worry about repeatedly retrieving the same info further down
            var _ = setup.ProfileCollection.ActiveProfile().Character.SubSpec;
            // Sets merge names that appear in more than one place, so each is fetched once and
            // ToDictionary below never meets a duplicate key.
            var rotations = new HashSet<string>();
            if (!string.IsNullOrEmpty(setup.Parameters.Rotation))
            {
                rotations.Add(setup.Parameters.Rotation);
            }
            if (setup.BatchParameters?.Rotations?.Count > 0)
            {
                rotations.AddRange(setup.BatchParameters.Rotations);
            }
            if (setup.BatchParameters?.ExplicitSetups?.Count > 0)
            {
                foreach (var bpam in setup.BatchParameters.ExplicitSetups)
                {
                    if (!string.IsNullOrEmpty(bpam.Rotation))
                    {
                        rotations.Add(bpam.Rotation);
                    }
                }
            }
            // Select is deferred, so no lookup starts here; all of them start when Task.WhenAll
            // enumerates the sequence below.
            var rotTasks = rotations.Select(getRotation);
            var bosses = new HashSet<string>();
            if (!string.IsNullOrEmpty(setup.Parameters.Boss))
            {
                bosses.Add(setup.Parameters.Boss);
            }
            if (setup.BatchParameters?.Bosses?.Count > 0)
            {
                bosses.AddRange(setup.BatchParameters.Bosses);
            }
            var bossTasks = bosses.Select(getBoss);
            // With one or more batch versions one bulk listing serves them all; a version not in
            // the list is stored as null rather than throwing.
            if (setup.BatchParameters?.Versions?.Count > 0)
            {
                var versions = await simRepo.GetVersionsAsync(setup.Username);
                foreach (var ver in setup.BatchParameters.Versions)
                {
                    rv.Versions[ver] = versions.FirstOrDefault(x => x.Id == ver);
                }
                if (!string.IsNullOrEmpty(setup.Parameters.Version))
                {
                    // The main version is added as well, so it can be looked up in the same
                    // dictionary as the batch versions.
                    rv.Versions[setup.Parameters.Version] = versions.FirstOrDefault(x => x.Id == setup.Parameters.Version);
                }
            }
            else
            {
                // A single run, or a batch without versions, stores only the main version,
                // wrapped in an index entry.
                var sver = await simRepo.GetVersionAsync(setup.Parameters.Version);
                rv.Versions[setup.Parameters.Version] = new SimVersionIndexEntry(sver);
            }
            // All rotation lookups run together, but boss lookups start only after every rotation
            // has finished; any failed lookup rethrows from the await.
            rv.Rotations = (await Task.WhenAll(rotTasks)).ToDictionary(x => x.Name);
            rv.Bosses = (await Task.WhenAll(bossTasks)).ToDictionary(x => x.Name);
            return rv;
        }
    }
}

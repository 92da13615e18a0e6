using System;
using CyvaRa;

namespace CyvaRa.Wow.Simulator.Data
{
    /// <summary>
    /// Kept in a partition named by Name and a row keyed by Id.
    /// </summary>
    public class SimVersion
    {
        // Primary key
        public string Id { get; set; }
        // Partition key
        public string Name { get; set; }
                       
        public string Username { get; set; }

        public DateTime Created { get; set; }

        public string Timestamp { get; set; }

        /// <summary>
        /// The timestamp string is UTC ticks, e.g. "637000000000000000", which avoids DateTime kind
        /// conversions.
        /// </summary>
        public SimVersion()
        {
            Created = DateTime.UtcNow;
            // Store datetime as string to sidestep weird issues converting datetimes (unspecified kind for tostring, while attaching tzinfo back to local time).
            SetTimestamp();
        }

        /// <summary>
        /// Copies only the index fields; Username is left null.
        /// </summary>
        public SimVersion(SimVersionIndexEntry entry)
        {
            Id = entry.Id;
            Name = entry.Name;
            Created = entry.Created;
            Timestamp = entry.Timestamp;      
        }

        public SimVersion Clone()
        {
            return (SimVersion)MemberwiseClone();
        }

        public static string NewUserVersionId()
        {
            // User versions use guids, therefore no collisions with built in versions.
            return TrUtil.NewGuid();
        }

        /// <summary>
        /// Any id that parses as a guid is treated as a user version, so built-in version ids must
        /// not be guid-shaped.
        /// </summary>
        public static bool IsUserVersion(string id)
        {
            return Guid.TryParse(id, out var _);
        }

        public void SetTimestamp()
        {
            Timestamp = DateTime.UtcNow.Ticks.ToString();
        }
    }

    /// <summary>
    /// Smaller form of SimVersion used for listings, without the username.
    /// </summary>
    public class SimVersionIndexEntry
    {
        // Partition id
        public string Id { get; set; }
        // No row
        public string Name { get; set; }

        public DateTime Created { get; set; }

        public string Timestamp { get; set; }


        public SimVersionIndexEntry()
        {

        }

        public SimVersionIndexEntry(SimVersion version)
        {
            Id = version.Id;
            Name = version.Name;
            Created = version.Created;
            Timestamp = version.Timestamp;
        }
    }
}

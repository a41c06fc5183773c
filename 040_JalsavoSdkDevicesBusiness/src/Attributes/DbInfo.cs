/*
 * Attribute for a property that describes where its value is stored. It holds a location id and
 * name, an optional meta-data flag and an optional path of container names, all set once through
 * one of three constructors.
 */
using System;

namespace Jalsavo.Sdk.Devices.Business.Attributes
{
    /// <summary>
    /// AllowMultiple lets one property carry several of these attributes. Inherited = false means
    /// that lookups asking for inherited attributes do not pick them up from base members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    public sealed class DbInfo : Attribute
    {
        private readonly string _dbLocationId;
        private readonly string _dbLocationName;
        private readonly bool _isMetaData;
        private readonly string[] _hierarchicalContainers;

        /// <summary>
        /// A call with only an id and a name binds here, so HierarchicalContainers stays null, not
        /// empty, and IsMetaData is false.
        /// </summary>
        public DbInfo(string dbLocationId, string dbLocationName)
        {
            _dbLocationId = dbLocationId;
            _dbLocationName = dbLocationName;
        }

        public DbInfo(string dbLocationId, string dbLocationName, params string[] hierarchicalContainers)
        {
            _dbLocationId = dbLocationId;
            _dbLocationName = dbLocationName;
            _hierarchicalContainers = hierarchicalContainers;
        }

        /// <summary>
        /// A call with an id, a name and a bool but no container names binds here, which leaves
        /// HierarchicalContainers as an empty array.
        /// </summary>
        public DbInfo(string dbLocationId, string dbLocationName, bool isMetaData, params string[] hierarchicalContainers)
        {
            _dbLocationId = dbLocationId;
            _dbLocationName = dbLocationName;
            _isMetaData = isMetaData;
            _hierarchicalContainers = hierarchicalContainers;
        }

        public string DbLocationId => _dbLocationId;

        public string DbLocationName => _dbLocationName;

        public bool IsMetaData => _isMetaData;

        public string[] HierarchicalContainers => _hierarchicalContainers;

        /// <summary>
        /// The MIME type of a binary value, e.g. "image/png".
        /// </summary>
        public string? MimeType { get; set; }
    }
}

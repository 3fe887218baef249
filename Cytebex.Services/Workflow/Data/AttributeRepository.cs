/*
 * In-memory store of attribute values keyed by object id and attribute id together. Adding an
 * existing key overwrites its value instead of adding a duplicate. Lookups scan the list linearly.
 * Commited is a flag that callers keep here; nothing in this class reads it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cytebex.Services.Workflow.Data
{
    public class AttributeRepository
    {
        /// <summary>
        /// AddOrUpdate keeps at most one entry for each object and attribute pair, and entries stay
        /// in insertion order.
        /// </summary>
        private List<DimAttribute> attributeRepository = new List<DimAttribute>();
                
        public bool Commited { get; set; }

        /// <summary>
        /// Items are applied in order, so when a pair appears twice the later value wins.
        /// </summary>
        public void AddOrUpdate(List<DimAttribute> dimAttributes)
        {
            dimAttributes.ForEach(attribute => AddOrUpdate(attribute));
        }

        public void AddOrUpdate(DimAttribute dimAttribute)
        {
            // Stores a new DimAttribute instead of the given instance; only the value array
            // reference is shared with it.
            AddOrUpdate(dimAttribute.ObjectId, dimAttribute.AttributeId, dimAttribute.Value);
        }

        public void AddOrUpdate(ushort objectId, byte attributeId, byte[] value)
        {
            var updateAttribute = attributeRepository.Where(attribute => attribute.ObjectId == objectId && attribute.AttributeId == attributeId).FirstOrDefault();

            if (updateAttribute == null)
            {
                var newAttribute = new DimAttribute(objectId, attributeId, value);
                attributeRepository.Add(newAttribute);
            }
            else
            {
                // Changes the value in place, so any DimAttribute already returned by Get sees the
                // new value.
                updateAttribute.Value = value;
            }
        }

        /// <summary>
        /// Returns null when no entry matches.
        /// </summary>
        public DimAttribute Get(ushort objectId, byte attributeId) => attributeRepository.Where(attribute => attribute.ObjectId == objectId && attribute.AttributeId == attributeId).FirstOrDefault();

        /// <summary>
        /// Read-only wrapper over the live list, so entries added afterwards show through it.
        /// </summary>
        public IEnumerable<DimAttribute> GetAll() => attributeRepository.AsReadOnly();

        /// <summary>
        /// Lazy query: it filters the list as it stands when enumerated, and the int argument is
        /// compared against the ushort ObjectId.
        /// </summary>
        public IEnumerable<DimAttribute> GetAll(int objectId) => attributeRepository.Where(attribute => attribute.ObjectId == objectId );

        public override string ToString()
        {
            string _string = "AtrributeRepository\n[";
            attributeRepository.ForEach(attribute => _string += $"\n\t{attribute}");
            _string += "\n]";

            return _string;
        }
    }
}

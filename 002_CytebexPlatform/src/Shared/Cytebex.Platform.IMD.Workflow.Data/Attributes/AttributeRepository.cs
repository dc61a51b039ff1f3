/*
 * Keeps an in-memory collection of DimAttribute entries, where each entry is identified by the
 * pair of ObjectId and AttributeId. Adding a pair that already exists replaces only that entry's
 * Value, so the collection holds at most one entry for each pair. Lookups do a linear scan of the
 * list.
 */
using Cytebex.Core.Logging;
using Cytebex.Core.Extensions;

namespace Cytebex.Platform.IMD.Workflow.Data
{
    public class AttributeRepository
    {
        private List<DimAttribute> attributeRepository = new List<DimAttribute>();

        /// <summary>
        /// Set once, when the repository is constructed.
        /// </summary>
        public DateTimeOffset Timestamp { get; } = DateTimeOffset.UtcNow;
        public bool Committed { get; set; }

        public void AddOrUpdate(List<DimAttribute> dimAttributes)
        {
            dimAttributes.ForEach(attribute => AddOrUpdate(attribute));
        }

        public void AddOrUpdate(DimAttribute dimAttribute)
        {
            AddOrUpdate(dimAttribute.ObjectId, dimAttribute.AttributeId, dimAttribute.Value);
        }

        public void AddOrUpdate(UInt16 objectId, byte attributeId, byte[] value)
        {
            // For example, AddOrUpdate(5, 2, A) followed by AddOrUpdate(5, 2, B) leaves one entry
            // whose Value is B.
            var existingAttribute = attributeRepository.Where(attribute => attribute.ObjectId == objectId && attribute.AttributeId == attributeId).FirstOrDefault();

            if (existingAttribute is null)
            {
                var dimAttribute = new DimAttribute(objectId, attributeId, value);
                attributeRepository.Add(dimAttribute);
            }
            else
            {
                // This changes the existing object in place, so any caller already holding it sees
                // the new value.
                existingAttribute.Value = value;
            }
        }

        public DimAttribute Get(UInt16 objectId, byte attributeId)
        {
            // Returns null when the pair is not present.
            return attributeRepository.Where(attribute => attribute.ObjectId == objectId && attribute.AttributeId == attributeId).FirstOrDefault();
        }

        public IEnumerable<DimAttribute> GetAll()
        {
            // The read-only wrapper blocks casting back to List to add or remove entries, but each
            // DimAttribute can still be changed.
            return attributeRepository.AsReadOnly();
        }

        /// <summary>
        /// Get All attribtues from vendor defined object
        /// </summary>
        public IEnumerable<DimAttribute> GetAll(int objectId)
        {
            // The query is deferred, so it reflects changes made after this call until it is
            // enumerated.
            return attributeRepository.Where(attribute => attribute.ObjectId == objectId);
        }

        public override string ToString()
        {
            string dimAttributeString = "AtrributeRepository\n[";
            attributeRepository.ForEach(attribute => dimAttributeString += $"\n\t{attribute}");
            return dimAttributeString + "\n]";
        }
    }
}

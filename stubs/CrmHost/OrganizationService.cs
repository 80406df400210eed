// Stand-in for the Dynamics 365 organisation service: records held in memory, read by QueryExpression.
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CrmHost
{
    public class OrganizationService : IOrganizationService
    {
        private readonly List<Entity> records = new List<Entity>();

        // one element per record: its name the entity's logical name, its XML attributes the record's attributes as text
        public OrganizationService(XElement root)
        {
            foreach (XElement element in root.Elements())
            {
                // Entity.Id is never set here, unlike the platform, which sets it on every
                // retrieved record; every attribute value is a string.
                var record = new Entity(element.Name.LocalName);
                foreach (XAttribute attribute in element.Attributes())
                    record[attribute.Name.LocalName] = attribute.Value;
                records.Add(record);
            }
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var expression = query as QueryExpression;
            if (expression == null)
                throw new NotSupportedException("Only QueryExpression is supported");

            // All attributes come back whatever the ColumnSet asks for, unlike Dataverse, which
            // returns only the requested columns.
            return new EntityCollection(records.Where(record => record.LogicalName == expression.EntityName
                && Matches(record, expression.Criteria)
                && expression.LinkEntities.All(link => Linked(record, link))).ToList());
        }

        private bool Linked(Entity record, LinkEntity link)
        {
            string from = Text(record, link.LinkFromAttributeName);
            return records.Any(linked => linked.LogicalName == link.LinkToEntityName
                && string.Equals(Text(linked, link.LinkToAttributeName), from, StringComparison.OrdinalIgnoreCase)
                && Matches(linked, link.LinkCriteria));
        }

        /// <summary>
        /// Conditions are always ANDed and nested Filters are ignored, unlike Dataverse, which
        /// honours FilterOperator.Or and nested filters.
        /// </summary>
        private static bool Matches(Entity record, FilterExpression filter)
        {
            return filter.Conditions.All(condition => Matches(Text(record, condition.AttributeName), condition));
        }

        private static bool Matches(string value, ConditionExpression condition)
        {
            if (value == null)
                return false;
            var values = condition.Values.Select(v => Convert.ToString(v));
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                case ConditionOperator.In:
                    return values.Any(v => string.Equals(value, v, StringComparison.OrdinalIgnoreCase));
                case ConditionOperator.EndsWith:
                    return values.Any(v => value.EndsWith(v, StringComparison.OrdinalIgnoreCase));
                default:
                    throw new NotSupportedException("Condition operator " + condition.Operator);
            }
        }

        private static string Text(Entity record, string attribute)
        {
            return record.Contains(attribute) ? Convert.ToString(record[attribute]) : null;
        }

        public Guid Create(Entity entity) { throw new NotSupportedException(); }
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { throw new NotSupportedException(); }
        public void Update(Entity entity) { throw new NotSupportedException(); }
        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }
        public OrganizationResponse Execute(OrganizationRequest request) { throw new NotSupportedException(); }
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
    }
}

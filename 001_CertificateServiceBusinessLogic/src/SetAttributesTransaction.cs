/*
 * Updates the attributes of one request from "name:value" lines and marks a Pending request as
 * PendingFirst. The request is looked up within the current authority by its numeric compatible id
 * or by its GUID; an id matching no request returns without changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CertificateService.BusinessEntities;
using CertificateService.BusinessEntitiesCommon;

namespace CertificateService.BusinessLogic
{
    public class SetAttributesTransaction : CertScript
    {
        public void Run(string requestId, string attributesNameValue)
        {
            Guid requestGuid;
            Dictionary<string, string> attribs = new Dictionary<string, string>();
            // Lines are split on '\n' only and Trim removes a trailing '\r'. A line without ':' or
            // starting with ':' is skipped, and the value keeps later colons: "OU: a:b" gives name
            // "OU" and value "a:b". A repeated name makes Dictionary.Add throw.
            foreach (var line in attributesNameValue.Split(new[] { '\n' }))
            {
                int colPos = line.IndexOf(':');
                if (colPos > 0)
                {
                    attribs.Add(line.Substring(0, colPos).Trim(), line.Remove(0, colPos + 1).Trim());
                }
            }

            var repository = Current.Repository;
            Authority authority = Current.Authority;
            IQueryable<Request> requests;

            uint compatRequestId = 0;
            // A requestId that parses as an unsigned number is matched against CompatRequestId,
            // otherwise it is tried as a GUID; anything else throws.
            if (uint.TryParse(requestId, out compatRequestId))
            {
                int realRequestID = (int)compatRequestId;
                requests = from r
                           in repository.Requests.Include("Attributes")
                           where r.Authority.AuthorityId == authority.AuthorityId && r.CompatRequestId == realRequestID
                           select r;
            }
            else if(Guid.TryParse(requestId, out requestGuid))
            {
                requests = from r
                           in repository.Requests.Include("Attributes")
                           where r.Authority.AuthorityId == authority.AuthorityId && r.RequestId == requestGuid
                           select r;
            }
            else
            {
                throw Utility.CreateInvalidRequestIdException(requestId);
            }

            Request request = requests.FirstOrDefault();
            if (request == null)
            {
                return;
            }
            
            // For each parsed name, every existing attribute with that name gets the new value; a
            // new attribute is added only when none matched.
            while (attribs.Count > 0)
            {
                string name = attribs.Keys.First();
                
                bool updated = false;
                foreach (var attr in request.Attributes)
                {
                    if (attr.AttributeName == name)
                    {
                        attr.AttributeValue = attribs[name];
                        updated = true;
                    }
                }
                if (!updated)
                {
                    Attrib attrib = new Attrib { AttributeName = name, AttributeValue = attribs[name] };
                    request.Attributes.Add(attrib);
                }

                attribs.Remove(name);
            }

            if (request.DBDisposition == DBDispositionId.Pending)
            {
                request.DBDisposition = DBDispositionId.PendingFirst;
            }
        }
    }
}

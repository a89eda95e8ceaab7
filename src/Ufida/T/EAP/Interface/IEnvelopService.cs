/*
 * Declares the Envelop templates: saving them by id or by template, listing them all as a
 * UFDataTable, retitling and deleting them.
 */
using Ufida.T.EAP.Data;

namespace Ufida.T.EAP.Interface
{
    public interface IEnvelopService
    {
        void saveEnvelopTemplate(string id, string etitle, string template);
        void saveEnvelopTemplateByTemplate(string templateid, string eid, string etitle, string template);
        UFDataTable getAllEnvelops();
        void updateEnvelopTitle(string eid, string etitle);
        void deleteEnvelop(string eid);
    }
}

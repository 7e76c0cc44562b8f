/*
 * Contract for DENM delivery: a mapping step run on the event before it is sent, and a send that
 * reports whether DENM took it.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    public interface IDenmEventManager
    {
        void MapElasticValuesToDenmValues(EventInstance eventInstance);
        Task<bool> SendEvent(EventInstance eventInstance);
    }
}

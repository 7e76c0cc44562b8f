/*
 * Holds a status value and a text message returned for a DENM request.
 */
namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    public class DenmResponse
    {
        public Statustype Statustype { get; set; }
        public string Message { get; set; }
    }
}

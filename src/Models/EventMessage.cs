/*
 * Maps the incoming JSON event, whose lower-case property names mirror the payload fields.
 * JsonMessage is overwritten by ElasticEventBroker with the raw received text.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    public class EventMessage
    {
		public string id { get; set; }
		public string type { get; set; }
		public string alertSource { get; set; }
		public string category { get; set; }
		public string subCategory { get; set; }
		public string severity { get; set; }
		public string dateIssued { get; set; }
		public Location location { get; set; }
		public string validFrom { get; set; }
		public string validTo { get; set; }
		public string description { get; set; }
		public Data data { get; set; }

		public string JsonMessage { get; set; }
	}

	public class Location
	{
		public string type { get; set; }
		/// <summary>
		/// MessageService rejects messages with fewer than two coordinates.
		/// </summary>
		public List<double> coordinates { get; set; }
	}

	public class Data
	{
		public string videoURL { get; set; }
		public string initialFrame { get; set; }
		public string finalFrame { get; set; }
	}
}

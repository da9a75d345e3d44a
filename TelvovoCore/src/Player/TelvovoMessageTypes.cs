/*
 * Defines data-contract player messages: a string dictionary serialized as Item elements with Name
 * and Value, a typed message with two such dictionaries and an XML body, and a command with
 * parameters, all unqualified.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.Serialization;

namespace Telvovo.Core.Player
{
	[CollectionDataContract(ItemName = "Item", KeyName = "Name", ValueName = "Value", Namespace = "")]
	public class NameValueCollection : Dictionary<string, string>
	{ 
	}

	[DataContract(Name = "PlayerMessage", Namespace = "")]
	internal  class SerializablePlayerMessage
	{
		[DataMember(Order = 0)]
		public MessageType MessageType { get; set; }

		[DataMember(Order = 1)]
		public NameValueCollection Headers { get; set; }

		[DataMember(Order = 2)]
		public NameValueCollection AdditionalData { get; set; }

		[DataMember(Order = 3)]
		public XmlElement Body { get; set; }

		/// <summary>
		/// Both dictionaries start empty for new messages; DataContractSerializer skips
		/// constructors, so absent members deserialize as null.
		/// </summary>
		public SerializablePlayerMessage()
		{
			Headers = new NameValueCollection();
			AdditionalData = new NameValueCollection();
		}
	}

	[DataContract(Namespace = "")]
	public class JSMessage
	{
		[DataMember(Order = 0)]
		public String Command { get; set; }

		[DataMember(Order = 1)]
		public NameValueCollection Params { get; set; }
	}
}

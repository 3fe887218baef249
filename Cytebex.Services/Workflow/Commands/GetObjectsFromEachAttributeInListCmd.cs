/*
 * Builds one device read command per object listed in a stored list attribute. The payload string
 * holds three underscore-separated fields: the list's object id, the list's attribute id, and an
 * index attribute id. CreateCommands reads the list from the repository, decodes it into object
 * ids of singleEntrySize bytes each, and reads the index attribute of every listed object. Each
 * index value is converted to a ushort, re-encoded as an object id, and wrapped in its own
 * StandardCmd. A missing attribute anywhere throws a WorkflowExecutionException.
 */
using System.Collections.Generic;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Workflow.Data;
using Cytebex.Services.Workflow.Execution.Protocol;
using Cytebex.Services.Workflow.Exceptions;

namespace Cytebex.Services.Workflow.Commands
{
	public class GetObjectsFromEachAttributeInListCmd : DynamicCmd
	{
		/// <summary>
		/// Positions of the fields in the underscore-split payload.
		/// </summary>
		private const int ListObjectIdIndex = 0;
		private const int ListAttributeIdIndex = 1;
		private const int IndexAttributeIdIndex = 2;

		private readonly ushort listObjectId;
		private readonly byte listAttributeId;
		private readonly byte indexAttributeId;
		private readonly int singleEntrySize;

		public GetObjectsFromEachAttributeInListCmd(byte requestType, string payload, int singleEntrySize)
		{
			RequestType = requestType;
			// A payload with fewer than three fields throws an IndexOutOfRangeException when the
			// fields are read below.
			string[] elements = payload.Split('_');
			listObjectId = elements[ListObjectIdIndex].ToUshort();
			listAttributeId = elements[ListAttributeIdIndex].ToByte();
			indexAttributeId = elements[IndexAttributeIdIndex].ToByte();
			this.singleEntrySize = singleEntrySize;
		}

		public byte RequestType { get; }

		public override void CreateCommands(AttributeRepository attributeRepository)
		{
			DimAttribute objectList = attributeRepository.Get(listObjectId, listAttributeId);
			if (objectList != null)
			{
				Log.Debug(LogEnum.FwDevice, args: new object[] { objectList, indexAttributeId });
				// singleEntrySize tells the decoder how many bytes make up each entry of the raw
				// list value.
				List<ushort> objectIds = DecodingProtocol.DecodeObjectIdDefinitionAttribute(objectList.Value, singleEntrySize);
				Log.Debug(LogEnum.FwDevice, args: objectIds.Count);
				List<StandardCmd> cmds = new List<StandardCmd>();
				foreach (ushort objectId in objectIds)
				{
					DimAttribute index = attributeRepository.Get(objectId, indexAttributeId);
					if (index == null)
					{
						throw new WorkflowExecutionException(
							string.Format("Cannot create payload, required attribute not read. ObjectId=0x{0} AttributeId={1}",
							objectId.AsHexString(), indexAttributeId));
					}

					// The index attribute's value is treated as an object id; its re-encoded bytes
					// become the whole payload of the command.
					byte[] bytes = EncodingProtocol.EncodeObjectId(DecodingProtocol.ConvertToUshort(index.Value));
					StandardCmd cmd = new StandardCmd(RequestType, bytes);
					cmd.Instruction = DeriveInstructionFor(cmd);
					Log.Debug(LogEnum.FwDevice, args: cmd);
					cmds.Add(cmd);
				}
				// Commands is assigned only after the loop ends, so an exception partway through
				// leaves the earlier Commands value untouched. An empty list yields an empty
				// command list.
				Commands = cmds;
			}
			else
			{
				throw new WorkflowExecutionException(
					string.Format("Cannot create payload, required attribute not read. ListObjectId=0x{0} ListAttributeId={1}",
					listObjectId.AsHexString(), listAttributeId));
			}
		}
	}
}

/*
 * Builds a single device command that writes one stored value into an attribute of every object in
 * a stored list. The payload string holds five underscore-separated fields: list object id, list
 * attribute id, value object id, value attribute id and index attribute id. CreateCommands reads
 * the list and the value from the repository, and decodes the list into object ids of
 * singleEntrySize bytes. It then concatenates one record per object into a single StandardCmd
 * payload. If either attribute is missing, it throws.
 */
using System.Collections.Generic;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Workflow.Data;
using Cytebex.Services.Workflow.Execution.Protocol;
using Cytebex.Services.Workflow.Exceptions;
using Cytebex.Services.Platform.Logging;

namespace Cytebex.Services.Workflow.Commands
{
	public class SetAttribruteForEachObjectInListCmd : DynamicCmd
	{
		/// <summary>
		/// The constructor reads these positions out of order but always by index, so the payload's
		/// field order is fixed by these values alone.
		/// </summary>
		private const int ListObjectIdIndex = 0;
		private const int ListAttributeIdIndex = 1;
		private const int ValueObjectIdIndex = 2;
		private const int ValueAttributeIdIndex = 3;
		private const int IndexAttributeIdIndex = 4;

		private ushort listObjectId;
		private ushort valueObjectId;
		private byte listAttributeId;
		private byte valueAttributeId;
		private byte indexAttributeId;
		private int singleEntrySize;

		public SetAttribruteForEachObjectInListCmd(byte requestType, string payload, int singleEntrySize)
		{
			RequestType = requestType;
			string[] elements = payload.Split('_');
			listObjectId = elements[ListObjectIdIndex].ToUshort();
			valueObjectId = elements[ValueObjectIdIndex].ToUshort();
			listAttributeId = elements[ListAttributeIdIndex].ToByte();
			valueAttributeId = elements[ValueAttributeIdIndex].ToByte();
			indexAttributeId = elements[IndexAttributeIdIndex].ToByte();
			this.singleEntrySize= singleEntrySize;
		}

		public byte RequestType { get; }

		public override void CreateCommands(AttributeRepository attributeRepository)
		{
			DimAttribute objectList = attributeRepository.Get(listObjectId, listAttributeId);
			DimAttribute value = attributeRepository.Get(valueObjectId, valueAttributeId);
			// Both attributes must already have been read; if either is absent, the exception
			// names both object/attribute pairs.
			if (objectList != null && value != null)
			{
				Log.Debug(LogEnum.FwDevice, args: new object[] { objectList, value, indexAttributeId });

				List<ushort> objectIds = DecodingProtocol.DecodeObjectIdDefinitionAttribute(objectList.Value, singleEntrySize);
				List<byte[]> objectIdsAsBytes = EncodingProtocol.EncodeObjectIds(objectIds);

				Log.Debug(LogEnum.FwDevice, args: objectIdsAsBytes.Count);

				List<byte> bytes = new List<byte>();
				// Each record is the encoded object id, then the index attribute id byte, then the
				// encoded value length, then the value bytes. With three listed objects, that
				// record repeats three times with the same value.
				for (int i = 0; i < objectIdsAsBytes.Count; i++)
				{
					bytes.AddRange(objectIdsAsBytes[i]);
					bytes.Add(indexAttributeId);
					bytes.AddRange(EncodingProtocol.EncodeLength(value.Value.Length));
					bytes.AddRange(value.Value);
				}

				byte[] array = bytes.ToArray();
				// Even an empty list produces one command, with an empty payload.
				StandardCmd cmd = new StandardCmd(RequestType, array);
				cmd.Instruction = DeriveInstructionFor(cmd);
				List<StandardCmd> cmds = new List<StandardCmd>();
				cmds.Add(cmd);
				Commands = cmds;
			}
			else
			{
				throw new WorkflowExecutionException(
					string.Format("Cannot create payload, one or more required attributes not read: 0x{0}_{1} 0x{2}_{3}",
					listObjectId.AsHexString(), listAttributeId, valueObjectId.AsHexString(), valueAttributeId));
			}
		}
	}
}

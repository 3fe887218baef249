/*
 * Turns the object ids listed in a stored list attribute into one StandardCmd each. The
 * constructor splits the payload into the list's object id and attribute id. CreateCommands looks
 * that attribute up in the repository, so it must already have been read. It then splits the value
 * into entries of singleEntrySize bytes, encodes each id in transport form, and replaces Commands.
 */
using System.Collections.Generic;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Workflow.Data;
using Cytebex.Services.Workflow.Execution.Protocol;
using Cytebex.Services.Workflow.Exceptions;

namespace Cytebex.Services.Workflow.Commands
{
	/// <summary>
	/// Builds one read command per object listed in a stored list attribute; the payload names the
	/// list attribute as "listObject_listAttribute".
	/// </summary>
	public class GetObjectsFromAttributeCmd : DynamicCmd
	{
		private const int ListObjectIdIndex = 0;
		private const int ListAttributeIdIndex = 1;

		private readonly ushort listObjectId;
		private readonly byte listAttributeId;
		private readonly int singleEntrySize;

		public GetObjectsFromAttributeCmd(byte requestType, string payload, int singleEntrySize)
		{
			RequestType = requestType;
			// Only the first two parts of the split payload are read.
			string[] elements = payload.Split('_');
			listObjectId = elements[ListObjectIdIndex].ToUshort();
			listAttributeId = elements[ListAttributeIdIndex].ToByte();
			this.singleEntrySize = singleEntrySize;
		}

		public byte RequestType { get; }

		public override void CreateCommands(AttributeRepository attributeRepository)
		{
			DimAttribute objectList = attributeRepository.Get(listObjectId, listAttributeId);
			if (objectList == null)
			{
				throw new WorkflowExecutionException(
					string.Format("Cannot create payload, required attribute not read. ListObjectId=0x{0} ListAttributeId={1}",
					listObjectId.AsHexString(), listAttributeId));
			}

			Log.Debug(LogEnum.FwDevice, args: objectList);
			// With singleEntrySize 2, the value 00 05 01 34 gives the ids 0x0005 and 0x0134, which
			// are sent as 05 and 81 34.
			List<StandardCmd> cmds = new List<StandardCmd>();
			// Each listed object id becomes the whole payload of its own command.
			foreach (byte[] objectId in EncodingProtocol.EncodeObjectIds(DecodingProtocol.DecodeObjectIdDefinitionAttribute(objectList.Value, singleEntrySize)))
			{
				StandardCmd cmd = new StandardCmd(RequestType, objectId);
				cmd.Instruction = DeriveInstructionFor(cmd);
				cmds.Add(cmd);
			}
			// An empty list value leaves Commands empty.
			Commands = cmds;
		}
	}
}

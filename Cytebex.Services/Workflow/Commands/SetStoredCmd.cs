/*
 * Builds one device command that copies a stored attribute value into a target attribute. The
 * payload string holds four underscore-separated fields: target object id, target attribute id,
 * value object id and value attribute id. Only the value attribute is read from the repository;
 * the target ids just address the write.
 */
using System.Collections.Generic;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Workflow.Data;
using Cytebex.Services.Workflow.Execution.Protocol;
using Cytebex.Services.Workflow.Exceptions;

namespace Cytebex.Services.Workflow.Commands
{
	public class SetStoredCmd : DynamicCmd
	{
		private const int TargetObjectIdIndex = 0;
		private const int TargetAttributeIdIndex = 1;
		private const int ValueObjectIdIndex = 2;
		private const int ValueAttributeIdIndex = 3;

		private readonly ushort targetObjectId;
		private readonly ushort valueObjectId;
		private readonly byte targetAttributeId;
		private readonly byte valueAttributeId;

		public SetStoredCmd(byte requestType, string payload)
		{
			RequestType = requestType;
			string[] elements = payload.Split('_');
			targetObjectId = elements[TargetObjectIdIndex].ToUshort();
			valueObjectId = elements[ValueObjectIdIndex].ToUshort();
			targetAttributeId = elements[TargetAttributeIdIndex].ToByte();
			valueAttributeId = elements[ValueAttributeIdIndex].ToByte();
		}

		public byte RequestType { get; }

		public override void CreateCommands(AttributeRepository attributeRepository)
		{
			DimAttribute dimAttribute = attributeRepository.Get(valueObjectId, valueAttributeId);
			if (dimAttribute != null)
			{
				Platform.Logging.Log.Debug(Platform.Logging.LogEnum.FwDevice, args: dimAttribute);
				List<byte> bytes = new List<byte>();
				// The record layout is the encoded target object id, then the target attribute id
				// byte, then the encoded value length, then the value bytes.
				bytes.AddRange(EncodingProtocol.EncodeObjectId(targetObjectId));
				bytes.Add(targetAttributeId);
				bytes.AddRange(EncodingProtocol.EncodeLength(dimAttribute.Value.Length));
				bytes.AddRange(dimAttribute.Value);

				byte[] array = bytes.ToArray();

				List<StandardCmd> cmds = new List<StandardCmd>();
				cmds.Add(new StandardCmd(RequestType, array));
				Commands = cmds;
			}
			else
			{
				// The exception fires when the source value has not been read into the repository,
				// and Commands is left unchanged.
				throw new WorkflowExecutionException(
					string.Format("Cannot create payload, required attribute not read. ValueObjectId=0x{0} ValueAttributeId={1}",
					valueObjectId.AsHexString(), valueAttributeId));
			}


		}
	}
}

/*
 * Runs device interaction scripts through a Workflow over a Channel whose socket is a fake. Each
 * write to the fake is recorded, and each read dequeues the next canned response. One test reads
 * an attribute and checks the request bytes and the raw device data. The other returns a rejected
 * status and checks that the run stops after the first script. Command retries are zero, so every
 * command is written exactly once.
 */
using System;
using System.Collections.Generic;
using Cytebex.Services.IMD.Data;
using Cytebex.Services.Workflow;
using Cytebex.Services.Workflow.Communication;
using Cytebex.Services.Workflow.Json;
using Xunit;

namespace Tests.Workflow
{
    public class WorkflowTests
    {
        /// <summary>
        /// Plays the device: records each request and answers it with the next queued response.
        /// </summary>
        private class DeviceSocket : ISocket
        {
            public readonly List<byte[]> Requests = new List<byte[]>();
            public readonly Queue<byte[]> Responses = new Queue<byte[]>();
            public event EventHandler ReconnectingEvent;
            public event EventHandler ReconnectedEvent;
            public event EventHandler DisconnectedEvent;
            public string Name => "device";
            public bool IsReconnecting => false;
            public bool IsDisconnected => false;
            public void Write(byte[] data, bool forced) => Requests.Add(data);
            /// <summary>
            /// The timeout is ignored, and Dequeue throws on an empty queue, so each expected read
            /// needs one queued response.
            /// </summary>
            public ReadResult Read(int timeout) => new ReadResult(Responses.Dequeue(), ReadResultCode.Successful);
            /// <summary>
            /// Any abort path throws, failing the test.
            /// </summary>
            public ReadResult AbortLastCommand(byte[] abortCommand) => throw new InvalidOperationException();
        }

        private static DeviceInteractionScript Script(string id, params Instruction[] instructions) =>
            new DeviceInteractionScript { Id = id, DimVersion = "1", Instructions = instructions };

        private static (Cytebex.Services.Workflow.Workflow, DeviceSocket) Start()
        {
            var socket = new DeviceSocket();
            // With no retries, a failed command is not resent, which the single-request assertion
            // below depends on.
            var bleConfigParams = new BleConfigParams { MaxCommandRetries = 0, CommandRetryDelay = 0 };
            return (new Cytebex.Services.Workflow.Workflow(new Channel(socket), bleConfigParams, null, false), socket);
        }

        [Fact]
        public void ScriptReadsAttributesIntoTheRawDeviceData()
        {
            // 0x81 0x89 is a length of 137: 2 bytes for sequence and status, 2 for the object id,
            // 1 for the attribute, 2 for the value length, and 130 for the value.
            var (workflow, socket) = Start();
            // Get response: type, length, sequence, status Completed, then object 0x1234 attribute 7
            // with a 130-byte value, whose length takes the long form 81 82.
            var response = new List<byte> { 0x60, 0x81, 0x89, 0x00, 0x00, 0x92, 0x34, 0x07, 0x81, 0x82 };
            // 130 zero bytes match the value length 0x82.
            response.AddRange(new byte[130]);
            socket.Responses.Enqueue(response.ToArray());

            // The first instruction names the data set; the second sends request type 0x60 with
            // the hex payload 92 34 07.
            var result = workflow.Execute(new[] { Script("1",
                new Instruction { CmdType = "SessionRecordDataSetName", Payload = "ds1" },
                new Instruction { RequestType = "0x60", Payload = "923407" }) });

            Assert.Equal(WorkflowResult.Successful, result);
            // Length 5 covers the bytes 00 03 plus the three payload bytes.
            Assert.Equal(new byte[] { 0x60, 0x05, 0x00, 0x03, 0x92, 0x34, 0x07 }, socket.Requests[0]);
            // The raw data names the attribute as the object id in hex, a dot, then the attribute
            // number.
            Assert.Contains("<id>0x1234.7</id>", workflow.GetRawDeviceData(false));
        }

        [Fact]
        public void DeviceAnswerWithBadStatusFailsTheScriptAndStopsTheRun()
        {
            var (workflow, socket) = Start();
            // Status 02 (Rejected) in place of Completed.
            socket.Responses.Enqueue(new byte[] { 0x60, 0x02, 0x00, 0x02 });

            // Only one response is queued, so script 2 would find the queue empty if it ran.
            var result = workflow.Execute(new[] {
                Script("1", new Instruction { RequestType = "0x60", Payload = "0201" }),
                Script("2", new Instruction { RequestType = "0x60", Payload = "0202" }) });

            Assert.Equal(WorkflowResult.FailedCommand, result);
            // Exactly one write shows that the failed command was neither retried nor followed by
            // script 2.
            Assert.Single(socket.Requests);
            // Script 1 is recorded as not completed.
            Assert.False(workflow.DimScriptsExecutionStatus.ScriptExecutionStatus["1"]);
            Assert.False(workflow.DimScriptsExecutionStatus.AllScriptsCompleted);
        }
    }
}

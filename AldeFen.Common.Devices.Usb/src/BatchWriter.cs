using System;
using System.Collections.Generic;
using System.Text;

using static Common.Devices.Sync.inReachSE;

namespace AldeFen.Common.Devices.Usb
{
    /// <summary>
    /// Packs queued table commands into as few WriteTable calls as possible, keeping each batch's
    /// UTF-8 byte count below MaxScriptLength and ending every command with CRLF.
    /// </summary>
    class BatchWriter
    {
        const int HEADERS_LENGTH = 2;
        const int MAX_SCRIPT_LENGH_26 = 1022;
        /// <summary>
        /// Firmware 2.6+ can accept scripts with a total size of 2048 bytes - 2 bytes of overhead.
        /// This is a charactor limit only, not a UTF8-encoded byte limit.
        /// NOTE: Firmware 1.8 - 2.6 seem to only handle 1022 total, though the command size of 2047 is defined.
        /// </summary>
        const int MAX_SCRIPT_LENGTH_26PLUS = 2046;
        const string COMMAND_TERMINATOR = "\r\n";

        DeviceVersion _version;
        AldeFenBinary _aldefenUsb { get { return AldeFenBinaryInstance.Instance; } }

        public int MaxScriptLength { get; private set; }

        public BatchWriter(DeviceVersion version)
        {
            _version = version;
            MaxScriptLength = GetMaxScriptLengthForDevice(_version);
        }

        /// <summary>
        /// An unparsable firmware string falls back to 1.0, so it gets the 1022 limit; mini devices
        /// always get 2046 whatever their firmware reports.
        /// </summary>
        private static int GetMaxScriptLengthForDevice(DeviceVersion version)
        {
            var major26 = new Version("2.6.0.1");
            Version firmware;
            try { firmware = new Version(version.firmwareVer); }
            catch { firmware = new Version("1.0"); }

            if (firmware >= major26
                || version.IsMini())
                return MAX_SCRIPT_LENGTH_26PLUS;
            else
                return MAX_SCRIPT_LENGH_26;
        }

        /// <summary>
        /// Only appends CRLF when it is missing, so a caller may pass commands with or without a
        /// terminator without doubling it.
        /// </summary>
        private static string AppendCommandTerminator(string target)
        {
            if (target.EndsWith(COMMAND_TERMINATOR))
                return target;
            else
                return target + COMMAND_TERMINATOR;
        }

        /// <summary>
        /// Returns the UTF8-encoded byte length of the given text.
        /// Note: Do not use Length here, because we retrieve the best results by dealing with the actual number of
        /// point codes, not the number of charactors the text seems to represent.
        /// </summary>
        private static int EncodedByteLength(string target)
        {
            //Note: We can not use OS-detected current encoding, because this device is standardized to UTF-8
            return Encoding.UTF8.GetByteCount(target);
        }

        /// <summary>
        /// Drains the queue completely: a command is only dequeued once it has been added to a
        /// batch, so a command that does not fit stays at the head for the next batch. Throws on a
        /// batch the device rejects, leaving the commands not yet sent in the queue.
        /// </summary>
        public void BatchWriteTable(TableInfo table, Queue<string> individualCommands)
        {
            if (table == null) { throw new ArgumentNullException("table"); }
            if (individualCommands == null) { throw new ArgumentNullException("individualCommands"); }

            bool startProcessing = false;
            string currentBatch = String.Empty;

            //Process the queue in scope
            while (individualCommands.Count > 0)
            {
                //Convert our individual command into its batched form
                string command = AppendCommandTerminator(individualCommands.Peek());
                // Measured after the terminator is appended, so the two CRLF bytes count toward
                // the limit.
                int commandLength = EncodedByteLength(command);

                //Basic checks on the command
                if (String.IsNullOrWhiteSpace(command))
                    throw new Exception("Current command null or empty");
                // A single command must be strictly shorter than the limit; otherwise it could
                // never fit an empty batch and the loop would never dequeue it.
                if (commandLength >= MaxScriptLength)
                    throw new Exception("Line too long");

                //Check if the current buffer plus new line still falls within the max script length
                if (commandLength + EncodedByteLength(currentBatch) < MaxScriptLength)
                {
                    //The command will fit, so let's add it to the pipeline
                    individualCommands.Dequeue();

                    //If we're out of commands, write the current buffer "Next=false" should be the last data written.
                    if (individualCommands.Count == 0)
                        startProcessing = true;

                    //Add the line
                    currentBatch += command;
                }
                else
                {
                    //The command won't fit, but it should! write the buffer.
                    startProcessing = true;
                }

                //Process
                if (startProcessing)
                {
                    string writeResult = _aldefenUsb.WriteTable(table.TableID, table.Version, currentBatch);
                    if (!String.IsNullOrWhiteSpace(writeResult))
                        throw new Exception("Error during batch write: " + writeResult);

                    //Reset the current buffer and signal variable
                    currentBatch = String.Empty;
                    // Resetting here lets the same still-queued command be tried again against an
                    // empty buffer on the next pass.
                    startProcessing = false;
                }
            }
        }
    }
}

/*
 * Reads a line-based server event stream with strict validation and passes each parsed message
 * packet to a callback until an end event arrives. Read gathers event and data fields into a
 * frame, and a blank line completes the frame; ReadLine and ReadCharacter supply characters and
 * enforce size limits through counters that Read passes by reference. An error event becomes an
 * ApiException, and any malformed, oversized or truncated input throws. The checkpoint delegate is
 * invoked before and after every character read and around each dispatch. The two diagnostic
 * classes only hold data.
 */
using System;
using System.IO;
using System.Text;

namespace GarnoRa
{
    internal static class EventStreamReader
    {
        /// <summary>
        /// Per-frame character budget, counted from the last dispatch or skipped blank line and
        /// including line terminators.
        /// </summary>
        private const int FrameLimit = 256 * 1024;
        /// <summary>
        /// Whole-stream character budget; it is never reset, so blank lines and terminators also
        /// use it up.
        /// </summary>
        private const int StreamLimit = 4 * 1024 * 1024;
        /// <summary>
        /// Counts only frames that carried data, including the final end or error frame, so the
        /// 4097th such frame throws.
        /// </summary>
        private const int FrameCountLimit = 4096;

        /// <summary>
        /// Returns normally only after a valid end event. A stream that ends before that throws
        /// IOException, and an error event throws ApiException.
        /// </summary>
        public static void Read(Stream input, Action<EventPacket> onPacket, Action checkpoint)
        {
            if (input == null) throw new FormatException("服务器事件流为空。");
            if (onPacket == null) throw new ArgumentNullException("onPacket");
            if (checkpoint == null) throw new ArgumentNullException("checkpoint");
            var totalSize = 0;
            var completedFrames = 0;
            var dispatched = 0;
            var currentFrameSize = 0;
            string eventType = null;
            string data = null;
            try
            {
                // The decoder throws on invalid UTF-8 instead of substituting characters, which is
                // what the catch below relies on. Byte order marks are not detected, and leaveOpen
                // keeps the caller's stream open after the reader is disposed.
                using (var reader = new StreamReader(input, new UTF8Encoding(false, true), false, 4096, true))
                {
                    while (true)
                    {
                        checkpoint.Invoke();
                        var line = ReadLine(reader, checkpoint, ref totalSize, ref currentFrameSize);
                        checkpoint.Invoke();
                        if (line.Length == 0)
                        {
                            if (eventType == null && data == null)
                            {
                                // A blank line without pending fields counts against the stream limit
                                // but is never dispatched.
                                currentFrameSize = 0;
                                continue;
                            }
                            // A frame with an event line but no data line is rejected rather than
                            // dispatched empty.
                            if (data == null) throw new FormatException("服务器事件缺少数据。");
                            if (++completedFrames > FrameCountLimit)
                                throw new FormatException("服务器事件数量超出限制。");
                            // A frame without an event line is treated as a message.
                            var type = eventType ?? "message";
                            if (type == "end")
                            {
                                // The end event needs an empty JSON object and at least one dispatched packet.
                                if (dispatched == 0 || Json.Parse(data).Count != 0)
                                    throw new FormatException("服务器事件结束标记不正确。");
                                checkpoint.Invoke();
                                return;
                            }
                            if (type == "error")
                            {
                                var payload = Json.Parse(data);
                                // Only status, message and an optional error field are accepted.
                                if (!payload.ContainsKey("status") || !payload.ContainsKey("message") || payload.Count != 2 && (payload.Count != 3 || !payload.ContainsKey("error"))) throw new FormatException("服务器事件错误格式不正确。");
                                var status = Json.Number(payload, "status");
                                // Only these four status codes are accepted; for example, a 500
                                // here is a format error, not an ApiException.
                                if (status != 401 && status != 403 &&
                                    status != 429 && status != 503) throw new FormatException("服务器事件错误状态不正确。");
                                // The error code is limited to 128 characters and the message
                                // display text to 512.
                                var apiError = payload.ContainsKey("error") ? Json.Text(payload, "error", 128, true) : null;
                                var message = Json.DisplayText(Json.Get(payload, "message") as string, 512);
                                if (message.Length == 0) throw new FormatException("服务器事件错误信息为空。");
                                checkpoint.Invoke();
                                throw new ApiException((int)status, message, apiError);
                            }
                            if (type != "message") throw new FormatException("服务器事件类型不正确。");
                            var packet = EventPacket.Parse(data);
                            checkpoint.Invoke();
                            onPacket.Invoke(packet);
                            checkpoint.Invoke();
                            // The dispatch count must be at least one before an end event is
                            // accepted.
                            dispatched++;
                            // Clearing the fields starts a fresh frame, and the frame budget
                            // restarts with it.
                            eventType = null;
                            data = null;
                            currentFrameSize = 0;
                            continue;
                        }

                        // Only the first colon splits the line, so "data: {\"a\":1}" yields the
                        // field "data" and the value {"a":1}. A line starting with a colon has an
                        // empty field name and is rejected as unknown.
                        var separator = line.IndexOf(':');
                        if (separator < 0)
                            throw new FormatException("服务器事件字段格式不正确。");
                        var field = line.Substring(0, separator);
                        var value = line.Substring(separator + 1);
                        // Only one leading space is removed, so "data:  x" keeps " x".
                        if (value.StartsWith(" ", StringComparison.Ordinal)) value = value.Substring(1);
                        if (field == "event")
                        {
                            // The event line must come before data, appear at most once per frame,
                            // and name one of the three known types.
                            if (eventType != null || data != null || (value != "message" && value != "error" && value != "end"))
                                throw new FormatException("服务器事件类型不正确。");
                            eventType = value;
                        }
                        else if (field == "data")
                        {
                            if (data != null) throw new FormatException("服务器事件数据重复。");
                            data = value;
                        }
                        else throw new FormatException("服务器事件含有未知字段。");
                    }
                }
            }
            catch (DecoderFallbackException)
            {
                throw new FormatException("服务器事件编码不正确。");
            }
        }

        /// <summary>
        /// Accepts LF or CRLF endings. A CR followed by anything else throws. Terminators are
        /// counted against the limits but are not returned.
        /// </summary>
        private static string ReadLine(StreamReader reader, Action checkpoint, ref int total, ref int frameSize)
        {
            var builder = new StringBuilder();
            while (true)
            {
                var value = ReadCharacter(reader, checkpoint, ref total, ref frameSize);
                if (value == '\n') return builder.ToString();
                if (value == '\r')
                {
                    if (ReadCharacter(reader, checkpoint, ref total, ref frameSize) != '\n')
                        throw new FormatException("服务器事件换行格式不正确。");
                    return builder.ToString();
                }
                builder.Append((char)value);
            }
        }

        /// <summary>
        /// End of input at any point, even between frames, is treated as a dropped connection.
        /// </summary>
        private static int ReadCharacter(StreamReader reader, Action checkpoint, ref int total, ref int frameSize)
        {
            checkpoint.Invoke();
            var value = reader.Read();
            checkpoint.Invoke();
            if (value < 0) throw new IOException("服务器事件连接提前结束。");
            // Read returns UTF-16 units, so the limits count characters rather than bytes. If the
            // stream total overflows, short-circuiting skips the frame increment, but the call
            // throws anyway.
            if (++total > StreamLimit || ++frameSize > FrameLimit)
                throw new FormatException("服务器事件数据超出限制。");
            return value;
        }
    }

    /// <summary>
    /// Holds diagnostic counters, timestamps and durations with no behaviour; nullable members can
    /// express a missing reading.
    /// </summary>
    internal sealed class DiagnosticSnapshot
    {
        internal string State;
        internal string ProbeFailure;
        internal DateTime? LastFrameUtc;
        internal DateTime? LastCombatUtc;
        internal DateTime? LastProbeUtc;
        internal double? RequestMilliseconds;
        internal double? EventWaitMilliseconds;
        internal int Frames;
        internal int CombatEvents;
        internal int ExpiredEvents;
        internal int Resets;
        internal int Rotations;
        internal int Failures;
        internal bool OverlayEnabled;
        internal DiagnosticDisconnect[] Disconnects;
    }

    internal sealed class DiagnosticDisconnect
    {
        internal DateTime AtUtc;
        internal string Code;
    }
}

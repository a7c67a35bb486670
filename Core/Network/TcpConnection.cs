using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Core.Config;
using NLog;
using Newtonsoft.Json;
using Core.Database.Model;
using Core.Helpers;
using Newtonsoft.Json.Serialization;

namespace Core.Network
{
    public sealed class TcpConnection : IDisposable
    {
        /// <summary>
        /// ReadLog uses only this marker's length: it reads and discards that many bytes before
        /// each block length.
        /// </summary>
        private static readonly byte[] _fileHdr = {
            0x25, 0x14, 0x97, 0x46, 0x14, 0xd6, 0x86, 0x14, 0x25, 0x14, 0x97, 0x46
        };

        /// <summary>
        /// Marker length plus the 4-byte block length field: 12 + 4 = 16 bytes.
        /// </summary>
        private static readonly int _logHdrLen = _fileHdr.Length + sizeof(int);

        private readonly Terminal _terminal;
        private readonly CancellationToken _ct;
        private readonly TcpClient _tcpClient;
        /// <summary>
        /// Null until Connect wraps the network stream in a BufferedStream; every send and read
        /// goes through it.
        /// </summary>
        private Stream _stream;
        private readonly ITerminalDataProvider _terminalDataProvider;
        private readonly Logger _logger;
        private readonly int _timeout;

        /// <summary>
        /// Null until the first SendMsg that needs it; after that it is cached for the life of the
        /// connection.
        /// </summary>
        private string _sessionId;

        /// <summary>
        /// The timeout is in milliseconds. It sets the socket and stream timeouts and the
        /// per-response read cancellation in SendBytes.
        /// </summary>
        public TcpConnection(Terminal terminal, int timeout, CancellationToken token)
        {
            _logger = LogManager.GetLogger("Core.TcpConnection:" + terminal.Id);

            _terminal = terminal;
            _terminalDataProvider = new TerminalDataProvider();
            _ct = token;
            _timeout = timeout;
            // NoDelay makes small request frames leave immediately rather than wait for Nagle
            // batching.
            _tcpClient = new TcpClient
            {
                NoDelay = true,
                ReceiveTimeout = timeout,
                SendTimeout = timeout
            };
        }

        /// <summary>
        /// Must run before any send or ReadLog, since it creates _stream. Connects to the model's
        /// PrinterAddress on port 11108.
        /// </summary>
        public async Task Connect()
        {
            await _tcpClient.ConnectAsync(_terminal.TerminalModel.PrinterAddress, 11108, _ct);
            _logger.Debug("Terminal {} connected: {}",_terminal.Id, _tcpClient.Connected);
            var netStream = _tcpClient.GetStream();
            netStream.ReadTimeout = _timeout;
            netStream.WriteTimeout = _timeout;
            _stream = new BufferedStream(netStream);
        }

        /// <summary>
        /// Sends SetSessionId with sessionIdRequired false, so SendMsg does not call back into this
        /// method endlessly. The request goes out with a null session id. The reply's "value" field
        /// is decrypted with the packet key.
        /// </summary>
        private async Task<string> GetSessionId()
        {
            return EncryptionHelper.ExtractObjectFromEncryptedJsonData<string>(
                await this.SendMsg(new Msg
                {
                    OpCode = OpCode.SetSessionId,
                    HasResponse = true
                }, sessionIdRequired: false),
                "value",
                _terminalDataProvider.PacketKey
            );
        }

        public async Task<TOut> GetData<TOut>(OpCode opCode)
        {
            return await this.GetData<object, TOut>(opCode, null);
        }

        /// <summary>
        /// anonymousOutput is never read; it only lets a caller fix TOut through type inference,
        /// for example with an anonymous-type sample. The result is taken from valueKey in the
        /// decrypted reply.
        /// </summary>
        public async Task<TOut> GetData<TIn, TOut>(OpCode opCode, TIn input, TOut anonymousOutput = default,
            string valueKey = "value")
        {
            var output = EncryptionHelper.ExtractObjectFromEncryptedJsonData<TOut>(
                await this.SendMsg(new Msg
                {
                    Data = input,
                    OpCode = opCode,
                    HasResponse = true
                }), valueKey, _terminalDataProvider.PacketKey);
            // Response serialization is done only when debug logging is on, so normal traffic
            // avoids the cost.
            if (_logger.IsDebugEnabled)
            {
                var data = GetStringData(output);
                _logger.Debug($"Response TCP msg: {opCode} data: {data}");
            }
            return output;
        }

        public Task<byte[]> SendMsg(Msg msg)
        {
            return this.SendMsg(msg, true);
        }

        /// <summary>
        /// On first use this fetches and caches the session id. It then encrypts the terminal id,
        /// session id, numeric opcode and payload into a single frame with the packet key.
        /// </summary>
        private async Task<byte[]> SendMsg(Msg msg, bool sessionIdRequired)
        {
            if (_sessionId is null && sessionIdRequired)
            {
                _sessionId = await GetSessionId();
            }

            if (_logger.IsDebugEnabled)
            {
                var data = GetStringData(msg.Data);
                _logger.Debug("Sending TCP msg: {} data: {}", msg.OpCode, data);
            }
            var bytes = EncryptionHelper.CreateEncryptedJson(
                _terminal.Id,
                _sessionId,
                (int)msg.OpCode,
                msg.Data,
                _terminalDataProvider.PacketKey
            );
            return await this.SendBytes(bytes, msg.HasResponse);
        }

        /// <summary>
        /// Primitives are printed directly. Other objects are serialized as camel-case JSON and
        /// passed through MaskJsonFields before they are logged.
        /// </summary>
        private static string GetStringData(object data)
        {
            if (data is null) return null;
            if (data.GetType().IsPrimitive) return data.ToString();
            return JsonConvert.SerializeObject(data, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            }).MaskJsonFields();
        }

        public DecryptionResult DecryptResponse(byte[] response)
        {
            return EncryptionHelper.DecryptJson(response, _terminalDataProvider.PacketKey);
        }

        /// <summary>
        /// Frame layout is a 4-byte length in BitConverter machine byte order, then the payload. On
        /// little-endian hosts 300 bytes gives the prefix 2C 01 00 00. Returns null when no
        /// response is awaited.
        /// </summary>
        private async Task<byte[]> SendBytes(byte[] data, bool listen = false)
        {
            var lengthPrefixedBytes = EncryptionHelper.CombineArrays(BitConverter.GetBytes(data.Length), data);
            await _stream.WriteAsync(lengthPrefixedBytes, 0, lengthPrefixedBytes.Length, _ct);

            await _stream.FlushAsync(_ct);
            if (!listen)
            {
                return null;
            }

            var responseLenHeaderBuffer = new byte[4];
            // This fresh timeout, linked with the connection token, bounds only the wait for the
            // 4-byte response header. The body reads use _ct and the stream's ReadTimeout.
            using var responseCommunicationCts = new CancellationTokenSource(_timeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_ct, responseCommunicationCts.Token);
            if (await _stream.ReadAtLeastAsync(responseLenHeaderBuffer, responseLenHeaderBuffer.Length, false, linkedCts.Token) != responseLenHeaderBuffer.Length)
            {
                throw new TcpLinkException("Could not read response length");
            }

            var dataLength = BitConverter.ToInt32(responseLenHeaderBuffer, 0);

            // A length outside 0..65535 yields an empty array instead of an exception.
            if (dataLength < 0 || dataLength > 65535)
            {
                _logger.Warn("Exceeded lenght");
                return new byte[] { };
            }
            var responseBuffer = new byte[dataLength];
            var count = 0;
            // ReadAsync may return fewer bytes than asked, so the loop continues until dataLength
            // bytes arrive. A zero-byte read means the peer closed the connection.
            while (count < dataLength)
            {
                var res = await _stream.ReadAsync(responseBuffer, count, dataLength - count, _ct);
                if (res == 0)
                {
                    throw new TcpLinkException("Could not read response");
                }
                count += res;
            }

            return responseBuffer;
        }
        
        /// <summary>
        /// Reads blocks of marker, 4-byte length and encrypted payload until a block length of
        /// zero. Each block is decrypted and inflated into os. The return value is the total of the
        /// encrypted block lengths, not the number of bytes written to os.
        /// </summary>
        public async Task<int> ReadLog(Stream os)
        {
            var len = 0;
            
            // Rijndael with a 128-bit key in ECB mode and zero padding, keyed with the common key
            // rather than the packet key. The one decryptor is reused across every block.
            ICryptoTransform decryptor = new RijndaelManaged
            {
                KeySize = 128,
                Mode = CipherMode.ECB,
                Key = _terminalDataProvider.CommonKey,
                Padding = PaddingMode.Zeros
            }.CreateDecryptor();

            while (true)
            {
                var bHdr = new byte[_fileHdr.Length];
                var exp = _fileHdr.Length;
                var read = await _stream.ReadAtLeastAsync(bHdr, _fileHdr.Length, false, _ct);
                if (exp != read)
                {
                    throw new TcpLinkException("Could not read log hdr");
                }

                var blkLenBytes = new byte[4];
                read = await _stream.ReadAtLeastAsync(blkLenBytes, 4, false, _ct);
                if (4 != read)
                {
                    throw new TcpLinkException("Could not read log length");
                }

                var blkLen = BitConverter.ToInt32(blkLenBytes, 0);

                if (blkLen == 0)
                    break;

                // The whole block is buffered in memory first. Decryption and inflation then read
                // from that buffer through the CryptoStream and DeflateStream chain.
                await using (var msInnerDec = new MemoryStream())
                {
                    await using (var cs = new CryptoStream(msInnerDec, decryptor, CryptoStreamMode.Read))
                    {
                        await using (var ds = new DeflateStream(cs, CompressionMode.Decompress))
                        {
                            var offset = 0;
                            var buff = new byte[blkLen];
                            while (offset < blkLen)
                            {
                                read = await _stream.ReadAsync(buff, offset, blkLen - offset, _ct);
                                if (read == 0)
                                {
                                    throw new TcpLinkException("Could not read log block");
                                }
                                await msInnerDec.WriteAsync(buff, offset, read, _ct);
                                offset += read;
                            }

                            // uncompress data; first 4 bytes contains unpacked lent
                            msInnerDec.Position = 0;

                            var unpackedLenBytes = new byte[4];
                            // The first 4 decrypted bytes hold the unpacked length. They are read
                            // and discarded so that DeflateStream starts at the compressed data.
                            read = await cs.ReadAsync(unpackedLenBytes, 0, 4, _ct);
                            if (4 != read)
                            {
                                throw new TcpLinkException("Could not read log size");
                            }
                            
                            await ds.CopyToAsync(os, _ct);
                        }
                    }
                }

                len += blkLen;
            }

            return len;
        }

        /// <summary>
        /// True when every byte of needle equals the haystack byte at pos plus its index.
        /// </summary>
        private bool ContainsAt(IReadOnlyList<byte> haystack, int pos, IReadOnlyCollection<byte> needle)
        {
            return needle.Count <= haystack.Count &&
                   !needle.Where((t, i) => haystack[pos + i] != t).Any();
        }
        
        /// <summary>
        /// Each member is null-conditional, and _stream is null if Connect never ran.
        /// </summary>
        public void Close()
        {
            _tcpClient?.Close();                    
            _stream?.Close();                    
        }

        public void Dispose()
        {
            Close();
            _tcpClient?.Dispose();
            _stream?.Dispose();
        }

        /// <summary>
        /// Thrown when the peer closes the link mid-frame or a header or length field cannot be
        /// fully read.
        /// </summary>
        [Serializable]
        public class TcpLinkException : Exception
        {
            public TcpLinkException(string message) : base(message) { }
            public TcpLinkException(string message, Exception innerException) : base(message, innerException) { }
            protected TcpLinkException(
                System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        }
    }
}

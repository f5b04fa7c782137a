/*
 * Runs one port test against a URL. It reads host, port and the TLS and UDP flags from the URL,
 * resolves the host and connects over TCP (optionally with TLS) or over UDP. It then sends the
 * policy payload, reads the reply, and classifies the reply as text with an encoding or as raw
 * bytes. Each step runs in a helper that times its work with the timing provider and returns a
 * tuple of duration, result, error code and exception; callers stop at the first exception found
 * in a tuple. A shared Timing object carries phase durations from DoGetTcp or DoGetUdp back to
 * DoGet, whose finally block writes them with the results into the current metric. The session's
 * cancellation token is checked between steps and passed to stream reads and writes, and a
 * cancellation anywhere maps to the too-much-time error code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MivoRia.Agent.Monitor.Domain.Configuration;
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Sdk.Interfaces;
using MivoRia.Agent.Monitor.Plugins.NtpTestMonitor;


namespace MivoRia.Agent.Monitor.Plugins.PortTestMonitor {
	internal class MonitorTestSession : TestSessionBase {
		/// <summary>
		/// Encoding web name assigned whenever a response is judged to be text but names no
		/// encoding of its own, and always for JSON.
		/// </summary>
		private const string Utf8EncodingText = "utf-8";
		
		// Helper data structure for measuring timing
		private class Timing {
			/// <summary>
			/// Each phase starts Invalid and is overwritten only when that phase is reached, so a
			/// skipped phase stays Invalid in the metric, such as send and receive when no payload
			/// is configured.
			/// </summary>
			public TimeFrame DnsTiming { get; set; } = TimeFrame.Invalid;
			public TimeFrame ConnectTiming { get; set; } = TimeFrame.Invalid;
			public TimeFrame SslTiming { get; set; } = TimeFrame.Invalid;
			public TimeFrame SendTiming { get; set; } = TimeFrame.Invalid;
			public TimeFrame ReceiveTiming { get; set; } = TimeFrame.Invalid;
		}

		
		/// <summary>
		/// Byte patterns matched against the raw response bytes. All are ASCII, so their UTF-8
		/// bytes equal their ASCII bytes and every match is a plain, case-sensitive byte
		/// comparison.
		/// </summary>
		private static readonly byte[] HttpResponseIdentifierTextBytes = System.Text.Encoding.UTF8.GetBytes("HTTP");
		private static readonly byte[] XmlResponseIdentifierTextBytes = System.Text.Encoding.UTF8.GetBytes("<?xml");
		private static readonly byte[] JsonResponseIdentifierTextBytes = System.Text.Encoding.UTF8.GetBytes("{");
		private static readonly byte[] CharacterSetBytes = System.Text.Encoding.UTF8.GetBytes("charset=");
		/// <summary>
		/// Lower case and prefixed by CRLF, so it matches the start of a header line in the
		/// lower-cased copy made in ProcessHttpResponse; a header that follows the status line is
		/// preceded by a CRLF.
		/// </summary>
		private static readonly byte[] ContentTypeBytes = System.Text.Encoding.UTF8.GetBytes("\r\ncontent-type: ");
		private static readonly byte[] ContentTypeTextBytes = System.Text.Encoding.UTF8.GetBytes("text");
		private static readonly byte[] XmlEncodingTextBytes = System.Text.Encoding.UTF8.GetBytes("encoding=\"");
		private static readonly byte[] HttpHeaderTerminationSeqBytes = System.Text.Encoding.UTF8.GetBytes("\r\n");
		private static readonly byte[] XmlEncodingTerminationSeqBytes = System.Text.Encoding.UTF8.GetBytes("\"");

		/// <summary>
		/// Maps a leading signature to the routine that picks an encoding. The dictionary is only
		/// enumerated and never looked up, so byte-array keys comparing by reference do not matter.
		/// The three signatures begin with different bytes, so at most one can sit at offset 0 and
		/// enumeration order does not change the result.
		/// </summary>
		private static readonly Dictionary<byte[], Func<byte[], string>> ResponseDataSniffingCallTable = new Dictionary<byte[], Func<byte[], string>> {
			{ HttpResponseIdentifierTextBytes, ProcessHttpResponse },
			{ XmlResponseIdentifierTextBytes, ProcessXmlResponse },
			{ JsonResponseIdentifierTextBytes, ProcessJsonResponse }
		};
		


		#region Static Fields
		/// <summary>
		/// Shared by all sessions and set by whichever constructor runs first; later sessions reuse
		/// that logger.
		/// </summary>
		private static ILog _log;
		#endregion

		#region Instance Fields
		/// <summary>
		/// Tested between network steps and handed to the async reads and writes, so cancelling it
		/// ends the test with the too-much-time error code.
		/// </summary>
		private CancellationToken _cancellationToken;
		#endregion

		#region Constructors/Destructors
		public MonitorTestSession(MonitorContext context, CancellationToken cancellationToken) : base(context) {
			if (_log == null) {
				_log = context.LoggerServices.GetLogger(GetType());
			}

			// The registered callback only logs; the abort itself comes from the
			// ThrowIfCancellationRequested checks and the waits that take this token.
			_cancellationToken = cancellationToken;

			// register a callback to be notified when the token is cancelled
			_cancellationToken.Register(() => {
				Log.Debug($"{nameof(MonitorTestSession)}{nameof(DoGet)} ({Constants.ShortMonitorName}) - Token " +
				          $"cancellation signaled");
			});
		}
		#endregion

		public override TestResults EndSession() => base.EndSession();

		public override void Get(Uri url) {
			base.Get(url);
			// StepTiming covers all of DoGet, from DNS through classification; the per-phase
			// timings recorded inside it are kept separately in the metric.
			CurrentStep.StepTiming = Context.TimingProvider.TimeExecution(() => DoGet(url));
		}

		/// <summary>
		/// Runs the phases in order: resolve, transfer over TCP or UDP, then classify. Helpers
		/// return their failure instead of throwing, and the first failure stops the later phases.
		/// The finally block then copies whatever was measured into the metric, including after the
		/// early returns.
		/// </summary>
		private void DoGet(Uri url) {
			// Parse input
			var settings = GetSettingsFromUrl(url);
			string hostNameOrAddress = settings.Item1;
			var port = settings.Item2;
			bool secure = settings.Item3;
			bool udpTest = settings.Item4;

			// Set up test result data
			IPAddress address = null;
			string errorCode = null;
			Exception exception = null;
			EncodedDataBuffer responseDataEnc = null;
			byte[] responseData = null;
			byte[] receivedData = null;

			// Set up test metrics
			var measuredTiming = new Timing();
			int sendSize = 0;
			int recvSize = 0;

			try {
				// *** Net connect sequence ***
				// Optionally resolve host --> port test is possible without it
				_cancellationToken.ThrowIfCancellationRequested(); // abort if session has been canceled
				
				// On DNS failure no connection is attempted; address stays null and only the DNS
				// timing is recorded.
				var tupleDnsRes = SafeTimedResolveHost(hostNameOrAddress);
				measuredTiming.DnsTiming = tupleDnsRes.Item1;
				exception = tupleDnsRes.Item4;
				if (exception != null) {
					errorCode = tupleDnsRes.Item3;
				}
				else {
					address = tupleDnsRes.Item2;
					
					_cancellationToken.ThrowIfCancellationRequested(); // abort if session has been canceled

					// Send data to target
					// Receive data from target			
					if (udpTest == false) {
						// measuredTiming is filled inside DoGetTcp, so connect, TLS, send and
						// receive timings reach the finally block even when the transfer fails
						// partway.
						var tupleTcpResult = DoGetTcp(hostNameOrAddress, address, port, measuredTiming, secure);
						sendSize = tupleTcpResult.Item1;
						recvSize = tupleTcpResult.Item2;
						exception = tupleTcpResult.Item5;
						if (exception != null) {
							errorCode = tupleTcpResult.Item4;

							// Returning here still runs the finally block, so the error code and
							// the sizes reach the metric while receivedData stays null.
							return;
						}
						receivedData = tupleTcpResult.Item3;
					}
					else {
						var tupleUdpResult = DoGetUdp(hostNameOrAddress, address, port, measuredTiming, secure);
						sendSize = tupleUdpResult.Item1;
						recvSize = tupleUdpResult.Item2;
						exception = tupleUdpResult.Item5;
						if (exception != null) {
							errorCode = tupleUdpResult.Item4;

							return;
						}
						receivedData = tupleUdpResult.Item3;
					}
					
					// Classify response data
					_cancellationToken.ThrowIfCancellationRequested();
					// Only reached after a transfer without error; the reply becomes either an
					// encoded text buffer or a raw buffer.
					var tupleClassifyResponseContent = ClassifyResponseContent(receivedData);
					responseDataEnc = tupleClassifyResponseContent.Item1;
					responseData = tupleClassifyResponseContent.Item2;
					exception = tupleClassifyResponseContent.Item4;
					if (exception != null) {
						errorCode = tupleClassifyResponseContent.Item3;
					}
				}
			}
			catch (AggregateException aggregateException) when (aggregateException.InnerExceptions
				.Any(ex_ => ex_.GetType() == typeof(OperationCanceledException))) {
				// The filter compares types with ==, so only aggregates holding an inner exception
				// of exactly OperationCanceledException land here; other aggregates go to the
				// general catch.
				errorCode = "common.results.error.other.too-much-time";
				exception = aggregateException;
			}
			catch (OperationCanceledException opCancelEx) {
				// Comes from the token checks between phases; helpers catch their own
				// cancellations, so those arrive through the returned tuples instead.
				errorCode = "common.results.error.other.too-much-time";
				exception = opCancelEx;
			}
			catch (Exception ex) {
				errorCode = "common.results.error.unknown-internal-failure";
				exception = ex;
			}
			finally {
				if (exception != null) {
					// Cancellations are logged as a plain info line without the exception, while
					// every other failure is logged with its exception through a callback that
					// builds the message tuple.
					if (errorCode != "common.results.error.other.too-much-time") {
						LogInfoException(() => {
							return Tuple.Create($"{nameof(MonitorTestSession)}{nameof(DoGet)} " +
													$"({Constants.ShortMonitorName})", exception);
						});
					}
					else {
						Log.Info($"{nameof(MonitorTestSession)}{nameof(DoGet)} ({Constants.ShortMonitorName}) - " +
						         $"test run canceled");
					}
				}


				// Note: When timing for each segment of the transaction is set to Invalid (disabled),
				//       it will not be evaluated by the UI or a service. Disabled metrics will be not logged
				
				// Update the result with relevant information, including the timing for the connect request and the errors
				PortTcpMetrics metrics = CurrentMetric;
				
				// Always set the metric's host name field unless we couldn't resolve the host name in the first place.
				// Even in the latter case the host name needs be set explicitly, otherwise the result is not saved/sent
				bool useHostName = (errorCode != null) || (!measuredTiming.DnsTiming.IsInvalid && (address != null));
				// Example: a refused connect sets errorCode, so the name is stored; a clean run
				// with a measured DNS timing and a found address also stores it. Only an
				// error-free run lacking a DNS timing or an address leaves HostName untouched.
				if (useHostName) {
					metrics.HostName = hostNameOrAddress;
				}
				
				// Address is null when resolution failed; the port is the parsed or policy default
				// value either way.
				metrics.Address = address;
				metrics.Port = port;
				// A null errorCode leaves whatever ErrorCode the metric already holds.
				if (errorCode != null) {
					metrics.ErrorCode = errorCode;
				}
				metrics.DnsTiming = measuredTiming.DnsTiming;
				metrics.ConnectTiming = measuredTiming.ConnectTiming;
				// TLS timing is copied only when a handshake was timed, which happens only on the
				// secure path; plain runs leave the metric's own SslTiming as it was.
				if (measuredTiming.SslTiming != TimeFrame.Invalid) {
					metrics.SslTiming = measuredTiming.SslTiming;
				}
				metrics.SendTiming = measuredTiming.SendTiming;
				metrics.ReceiveTiming = measuredTiming.ReceiveTiming;
				metrics.SendSize = sendSize;
				metrics.ReceiveSize = recvSize;
				// At most one of the two buffers is non-null: text-like replies go to the encoded
				// buffer and others to the raw one. Both stay null when classification was not
				// reached or threw.
				metrics.ResponseDataBufferEncoded = responseDataEnc;
				metrics.ResponseDataBufferRaw = responseData;
			}
		}

		/// <summary>
		/// Connects, optionally negotiates TLS, then sends the policy payload and reads the reply,
		/// filling measuredTiming as it goes. Failures come back in the tuple rather than as
		/// exceptions, and the finally block closes whichever stream and client exist, including
		/// after the early TLS return.
		/// </summary>
		private Tuple<int/*sendSize*/, int/*recvSize*/, byte[]/*responseData*/, string/*errorCode*/, Exception/*exception*/> DoGetTcp(
			string hostNameOrAddress, IPAddress address, IPPort port, Timing measuredTiming, bool isSecure) {
			Tuple<TimeFrame, ITcpClient, string, Exception> tupleCreateConnectTcpClientRes = null;
			IStream dataStream = null;
			ITcpClient tcpClient = null;
			Exception exception = null;
			string errorCode = null;
			int sendSize = 0;
			int recvSize = 0;
			// Allocated once and reused by every read in this call; its size also sets the socket
			// receive buffer size.
			byte[] recvBuffer = new byte[Policy.ReadBufferSize];
			byte[] recvData = null;
			
			try {
				_cancellationToken.ThrowIfCancellationRequested();
							
				// Create and connect client
				tupleCreateConnectTcpClientRes = SafeCreateAndConnectTcpClient(hostNameOrAddress, address, port, isSecure);
				measuredTiming.ConnectTiming = tupleCreateConnectTcpClientRes.Item1;
				exception = tupleCreateConnectTcpClientRes.Item4;
				tcpClient = tupleCreateConnectTcpClientRes.Item2;
				if (exception != null) {
					errorCode = tupleCreateConnectTcpClientRes.Item3;
				}
				else {
					
					_cancellationToken.ThrowIfCancellationRequested(); // abort if session has been canceled
					
					// If secure connection was requested negotiate and time the connection 
					if (isSecure) {
						// The URL host name, not the resolved address, is what the server
						// certificate is checked against.
						var tupleSslNegRes = SafeNegotiateAndTimeSecureConnection(tcpClient, hostNameOrAddress);
						measuredTiming.SslTiming = tupleSslNegRes.Item1;
						exception = tupleSslNegRes.Item4;
						if (exception != null) {
							errorCode = tupleSslNegRes.Item3;

							// The early return still runs finally, closing the TCP client; the SSL
							// timing is already stored in measuredTiming.
							return Tuple.Create(sendSize, recvSize, recvData, errorCode, exception);
						}

						dataStream = tupleSslNegRes.Item2;
					}
					else {
						dataStream = tcpClient.GetStream();
					}
			
					_cancellationToken.ThrowIfCancellationRequested(); // abort if session has been canceled
			
					// Send data to target in the cases that client-specified data would be send (e.g., initial payload provided)
					byte[] sendData = Policy.SendData;
					// Without a payload nothing is sent or read. The test is then connect (and
					// TLS) only, with send and receive timings left Invalid and both sizes 0.
					if (sendData != null && (sendData.Length > 0)) {
						// If the stream is to be used for reading and writing simultaneously, write to the stream first
						var tupleSendDataRes = SafeTcpDataSendAndTime(dataStream, sendData);
						measuredTiming.SendTiming = tupleSendDataRes.Item1;
						sendSize = tupleSendDataRes.Item2;
						exception = tupleSendDataRes.Item4;
						if (exception != null) {
							errorCode = tupleSendDataRes.Item3;
						}
						else {
							// The first read waits until data arrives, the peer closes, or the
							// receive timeout fires; further reads happen only while the socket
							// reports bytes already buffered.
							_cancellationToken.ThrowIfCancellationRequested(); // abort if session has been canceled

							// If data as about to be sent, start in read mode
							var tupleRecvDataRes = SafeTcpDataRecvAndTime(dataStream, recvBuffer,
								() => tcpClient.Available > 0);
							measuredTiming.ReceiveTiming = tupleRecvDataRes.Item1;
							// recvSize is kept even when a read failed partway, but the bytes
							// themselves are passed on only on success.
							recvSize = tupleRecvDataRes.Item2;
							exception = tupleRecvDataRes.Item5;
							if (exception != null) {
								errorCode = tupleRecvDataRes.Item4;
							}
							else {
								recvData = tupleRecvDataRes.Item3;
							}
						}
					}
				}
			}
			catch (AggregateException aggregateException) when (aggregateException.InnerExceptions
				.Any(ex_ => ex_.GetType() == typeof(OperationCanceledException))) {
				errorCode = "common.results.error.other.too-much-time";
				exception = aggregateException;
			}
			catch (OperationCanceledException opCancelEx) {
				errorCode = "common.results.error.other.too-much-time";
				exception = opCancelEx;
			}
			catch (Exception ex) {
				errorCode = "common.results.error.unknown-internal-failure";
				exception = ex;
			}
			finally {
				// When TLS succeeded, dataStream is the SSL stream built over the client's stream;
				// the stream is closed first, then the client.
				dataStream?.Close();
				tcpClient?.Close();
			}

			return Tuple.Create(sendSize, recvSize, recvData, errorCode, exception);
		}

		/// <summary>
		/// Follows the same sequence as DoGetTcp without TLS: the UDP client is connected to the
		/// endpoint, the payload goes out as one datagram, and datagrams are read back. Connecting
		/// a UDP socket sends nothing on the wire, so ConnectTiming reflects only local setup, and
		/// a missing listener shows up only in the send or receive step.
		/// </summary>
		private Tuple<int/*sendSize*/, int/*recvSize*/, byte[]/*responseData*/, string/*errorCode*/, Exception/*exception*/> DoGetUdp(
			string hostNameOrAddress, IPAddress address, IPPort port, Timing measuredTiming, bool isSecure) {
			Tuple<TimeFrame, IUdpClient, string, Exception> tupleCreateConnectUdpClientRes = null;
			IUdpClient udpClient = null;
			Exception exception = null;
			string errorCode = null;
			int sendSize = 0;
			int recvSize = 0;
			byte[] recvBuffer = new byte[Policy.ReadBufferSize];
			byte[] recvData = null;
			
			try {
				_cancellationToken.ThrowIfCancellationRequested();
				
				// Create and connect client
				tupleCreateConnectUdpClientRes = SafeCreateAndConnectUdpClient(hostNameOrAddress, address, port, isSecure);
				measuredTiming.ConnectTiming = tupleCreateConnectUdpClientRes.Item1;
				exception = tupleCreateConnectUdpClientRes.Item4;
				udpClient = tupleCreateConnectUdpClientRes.Item2;
				if (exception != null) {
					errorCode = tupleCreateConnectUdpClientRes.Item3;
				}
				else {
					
					_cancellationToken.ThrowIfCancellationRequested(); // abort if session has been canceled
					
					// Send data to target in the cases that client-specified data would be send (e.g., initial payload provided)
					byte[] sendData = Policy.SendData;
					if (sendData != null && (sendData.Length > 0)) {
						// If the stream is to be used for reading and writing simultaneously, write to the stream first
						var tupleSendDataRes = SafeUdpDataSendAndTime(udpClient, sendData);
						measuredTiming.SendTiming = tupleSendDataRes.Item1;
						sendSize = tupleSendDataRes.Item2;
						exception = tupleSendDataRes.Item4;
						if (exception != null) {
							errorCode = tupleSendDataRes.Item3;
						}
						else {
							// Keeps reading only while another datagram is already queued, as
							// reported by Available.
							_cancellationToken.ThrowIfCancellationRequested(); // abort if session has been canceled

							// If data as about to be sent, start in read mode
							var tupleRecvDataRes = SafeUdpDataRecvAndTime(udpClient, recvBuffer,
								() => udpClient.Available > 0);
							measuredTiming.ReceiveTiming = tupleRecvDataRes.Item1;
							recvSize = tupleRecvDataRes.Item2;
							exception = tupleRecvDataRes.Item5;
							if (exception != null) {
								errorCode = tupleRecvDataRes.Item4;
							}
							else {
								recvData = tupleRecvDataRes.Item3;
							}
						}
					}
				}
			}
			catch (AggregateException aggregateException) when (aggregateException.InnerExceptions
				.Any(ex_ => ex_.GetType() == typeof(OperationCanceledException))) {
				errorCode = "common.results.error.other.too-much-time";
				exception = aggregateException;
			}
			catch (OperationCanceledException opCancelEx) {
				errorCode = "common.results.error.other.too-much-time";
				exception = opCancelEx;
			}
			catch (Exception ex) {
				errorCode = "common.results.error.unknown-internal-failure";
				exception = ex;
			}
			finally {
				// Only the client needs closing; UDP has no separate stream here.
				udpClient?.Close();
			}
			
			return Tuple.Create(sendSize, recvSize, recvData, errorCode, exception);
		}

		/// <summary>
		/// Connect step shared by TCP and UDP, where the caller supplies how to create, connect and
		/// configure the client. Only the connect call is timed and guarded. Creating the client
		/// and building the endpoint happen outside the try, so their exceptions reach the caller's
		/// catch blocks.
		/// </summary>
		private Tuple<TimeFrame/*duration*/, T/*client*/, string/*errorCode*/, Exception/*exception*/>
			SafeCreateAndConnectClient<T>(string hostNameOrAddress, IPAddress address, IPPort port, bool isSecure, 
				Func<T> createClientFn, 
				Action<T, IPEndPoint> clientConnectFn,
				Action<T> clientSetTimeoutsFn) {
			string errorCode = null;
			Exception exception = null;

			var client = createClientFn();
			
			// Connect with server
			IPEndPoint endpoint = new IPEndPoint(address, (int)port);
			TimeFrame duration = Context.TimingProvider.TimeExecution(() => {
				try {
					_cancellationToken.ThrowIfCancellationRequested();
							
					clientConnectFn(client, endpoint);
				}
				catch (ArgumentOutOfRangeException argOutRangeEx) {
					errorCode = "common.results.error.unknown-connect-failure";
					exception = argOutRangeEx;
				}
				catch (SocketException socketException) {
					// Only a timed-out socket maps to connect-timeout; refused or unreachable
					// targets share the generic connect failure code.
					if (socketException.SocketErrorCode == SocketError.TimedOut) {
						errorCode = "common.results.error.connect-timeout";
					}
					else {
						errorCode = "common.results.error.unknown-connect-failure";
					}

					exception = socketException;
				}
				catch (AggregateException aggregateException) when (aggregateException.InnerExceptions
					.Any(ex_ => ex_.GetType() == typeof(OperationCanceledException))) {
					errorCode = "common.results.error.other.too-much-time";
					exception = aggregateException;
				}
				catch (OperationCanceledException opCancelEx) {
					errorCode = "common.results.error.other.too-much-time";
					exception = opCancelEx;
				}
				catch (Exception ex) {
					errorCode = "common.results.error.unknown-internal-failure";
					exception = ex;
				}
			});
			
			// Timeouts and the buffer size are applied only after a successful connect. The client
			// is returned either way, and callers close it either way.
			if (exception == null) {
				// Only continue to config client if connected
				clientSetTimeoutsFn(client);
			}

			return Tuple.Create(duration, client, errorCode, exception);
		}

		private Tuple<TimeFrame/*duration*/, ITcpClient/*tcpClient*/, string/*errorCode*/, Exception/*exception*/>
			SafeCreateAndConnectTcpClient(string hostNameOrAddress, IPAddress address, IPPort port, bool isSecure) {
			return SafeCreateAndConnectClient<ITcpClient>(hostNameOrAddress, address, port, isSecure, 
				() => { return Context.SocketsProvider.CreateTcpClient(); },
				(client_, endpoint_) => { client_.Connect(endpoint_); },
				(client_) => 
				{
					// Send and receive timeouts come from SendAndReceiveTimeout cast to int, and
					// the socket receive buffer matches the read buffer size.
					client_.SendTimeout = (int)Policy.SendAndReceiveTimeout;
					client_.ReceiveBufferSize = Policy.ReadBufferSize;
					client_.ReceiveTimeout = (int)Policy.SendAndReceiveTimeout;
				});
		}

		private Tuple<TimeFrame/*duration*/, IUdpClient/*udpClient*/, string/*errorCode*/, Exception/*exception*/>
			SafeCreateAndConnectUdpClient(string hostNameOrAddress, IPAddress address, IPPort port, bool isSecure) {
			return SafeCreateAndConnectClient<IUdpClient>(hostNameOrAddress, address, port, isSecure, 
				() => { return Context.SocketsProvider.CreateUdpClient(); },
				(client_, endpoint_) => { client_.Connect(endpoint_); },
				(client_) => 
				{
					// The timeouts are set on the client's underlying Client socket.
					client_.Client.SendTimeout = (int)Policy.SendAndReceiveTimeout;
					client_.Client.ReceiveTimeout = (int)Policy.SendAndReceiveTimeout;
				});
		}
		
		/// <summary>
		/// Reads into recvBuffer repeatedly and appends each chunk to receivedData. Reading stops
		/// when a read returns 0 bytes or when fnDataAvailable reports nothing pending. Errors are
		/// mapped to codes inside the timed lambda, and bytes read before an error are still
		/// returned with it.
		/// </summary>
		private Tuple<TimeFrame/*duration*/, int /*recvSize*/, byte[]/*data*/, string/*errorCode*/, Exception/*exception*/>
			SafeDataRecvAndTime<T>(T client, byte[] recvBuffer, 
				Func<T, byte[], Tuple<int, byte[]>> clientRecvFn,
				Func<bool> fnDataAvailable) {
			string errorCode = null;
			Exception exception = null;
			int recvSize = 0;
			var receivedData = new List<byte>();

			// C# evaluates arguments left to right, so TimeExecution runs the loop before
			// recvSize, the array and the error fields are read; putting those arguments first
			// would return their initial values.
			return Tuple.Create(
				Context.TimingProvider.TimeExecution(() => {
					// Read data until nothing is left
					try {
						while (true) {
							_cancellationToken.ThrowIfCancellationRequested();
							
							var tupleRecvRes = clientRecvFn(client, recvBuffer);
							
							// Connection was closed
							if (tupleRecvRes.Item1 == 0) { break; }
							
							// Take limits the copy to the count just read, because the reused
							// buffer can hold stale bytes from an earlier, longer read. Example:
							// reads of 1024 then 476 bytes into a 1024-byte buffer give recvSize
							// 1500, with only the first 476 bytes of the second read collected.
							recvSize += tupleRecvRes.Item1;
							receivedData.AddRange(tupleRecvRes.Item2.Take(tupleRecvRes.Item1));
							// Reading ends as soon as nothing is buffered at that moment; no
							// further wait for later bytes follows.
							if (fnDataAvailable() == false) { break; }
						}
					}
					catch (System.IO.IOException ioException) {
						// A timeout on a stream read surfaces as an IOException wrapping a
						// SocketException, so the inner error code decides between timeout and
						// generic failure.
						if ((ioException.InnerException != null) 
						    && (ioException.InnerException is SocketException)
						    && ((ioException.InnerException as SocketException).SocketErrorCode == SocketError.TimedOut)) {
							errorCode = "common.results.error.recv-timeout";
						}
						if (errorCode == null) {
							errorCode = "common.results.error.recv-failure";
						}
						exception = ioException;
					}
					catch (SocketException socketException) {
						if (socketException.SocketErrorCode == SocketError.TimedOut) {
							errorCode = "common.results.error.recv-timeout";
						}
						else {
							errorCode = "common.results.error.recv-failure";
						}
						exception = socketException;
					}
					catch (AggregateException aggregateException) when (aggregateException.InnerExceptions
						.Any(ex_ => ex_.GetType() == typeof(OperationCanceledException))) {
						errorCode = "common.results.error.other.too-much-time";
						exception = aggregateException;
					}
					catch (OperationCanceledException opCancelEx) {
						errorCode = "common.results.error.other.too-much-time";
						exception = opCancelEx;
					}
					catch (Exception ex) {
						errorCode = "common.results.error.unknown-internal-failure";
						exception = ex;
					}
				}),
				recvSize, receivedData.ToArray(),
				errorCode, exception);
		}

		/// <summary>
		/// Reads from the stream with the session token passed to ReadAsync, waits through
		/// WaitUnwrapped, and returns the count with the same buffer for SafeDataRecvAndTime to
		/// copy from.
		/// </summary>
		private Tuple<TimeFrame/*duration*/, int /*recvSize*/, byte[]/*data*/, string/*errorCode*/, Exception/*exception*/> SafeTcpDataRecvAndTime(
			IStream dataStream, byte[] recvBuffer, Func<bool> fnDataAvailable) {
			return SafeDataRecvAndTime<IStream>(dataStream, recvBuffer, 
			                                    (client_, recvBuffer_) => {
				                                    var task = dataStream.ReadAsync(recvBuffer, 0, recvBuffer.Length, _cancellationToken);
				                                    // The wait throws OperationCanceledException on
				                                    // cancellation, even if the read itself ignores the
				                                    // token.
				                                    WaitUnwrapped(task);
				                                    // task.Result does not block here because
				                                    // WaitUnwrapped returned only after the task
				                                    // completed without error.
				                                    return Tuple.Create(task.Result, recvBuffer);
			                                    },
			                                    fnDataAvailable);
		}
		
		private Tuple<TimeFrame/*duration*/, int/* recvSize*/, byte[]/*receivedData*/, string/*errorCode*/, Exception/*exception*/> 
		SafeUdpDataRecvAndTime(IUdpClient udpClient, byte[] recvBuffer, Func<bool> fnDataAvailable) {
			return SafeDataRecvAndTime<IUdpClient>(udpClient, recvBuffer, 
			                                    (client_, recvBuffer_) => {
				                                    // Each ReceiveAsync yields one whole datagram in its
				                                    // own buffer, so the preallocated recvBuffer is
				                                    // replaced and the count is the datagram length. A
				                                    // zero-length datagram therefore ends the loop as if
				                                    // the peer had closed.
				                                    var task = udpClient.ReceiveAsync();
				                                    WaitUnwrapped(task);
				                                    recvBuffer = task.Result.Buffer;
				                                    return Tuple.Create(recvBuffer.Length, recvBuffer);
			                                    },
			                                    fnDataAvailable);
		}

		/// <summary>
		/// Times one send through clientSendFn and maps failures to send codes. The reported size
		/// is sendData.Length whether or not the send completed, and callers store it before
		/// checking the error.
		/// </summary>
		private Tuple<TimeFrame /*duration*/, int/*sendSize*/, string/*errorCode*/, Exception/*exception*/> SafeDataSendAndTime<T>(
			T client, byte[] sendData, Action<T, byte[]> clientSendFn) {
			string errorCode = null;
			Exception exception = null;
			
			var timeFrame = Context.TimingProvider.TimeExecution(() => {
				// Send some data
				try {
					_cancellationToken.ThrowIfCancellationRequested();
					clientSendFn(client, sendData);
				}
				catch (SocketException socketException) {
					if (socketException.SocketErrorCode == SocketError.TimedOut) {
						errorCode = "common.results.error.send-timeout";
					}
					else {
						errorCode = "common.results.error.send-failure";
					}

					exception = socketException;
				}
				catch (System.IO.IOException ioException) {
					if ((ioException.InnerException != null) 
					    && (ioException.InnerException is SocketException)
					    && ((ioException.InnerException as SocketException).SocketErrorCode == SocketError.TimedOut)) {
						errorCode = "common.results.error.send-timeout";
					}
					if (errorCode == null) {
						errorCode = "common.results.error.send-failure";
					}
					exception = ioException;
				}
				catch (AggregateException aggregateException) when (aggregateException.InnerExceptions
					.Any(ex_ => ex_.GetType() == typeof(OperationCanceledException))) {
					errorCode = "common.results.error.other.too-much-time";
					exception = aggregateException;
				}
				catch (OperationCanceledException opCancelEx) {
					errorCode = "common.results.error.other.too-much-time";
					exception = opCancelEx;
				}
				catch (Exception ex) {
					errorCode = "common.results.error.unknown-internal-failure";
					exception = ex;
				}
			});
			
			return Tuple.Create(timeFrame, sendData.Length, errorCode, exception);
		}

		private Tuple<TimeFrame /*duration*/, int/*sendSize*/, string/*errorCode*/, Exception/*exception*/>
			SafeTcpDataSendAndTime(IStream dataStream, byte[] sendData) {
			return SafeDataSendAndTime<IStream>(dataStream, sendData, 
				(dataStream_, sendData_) => {
				// Write and flush are both waited on, so SendTiming includes pushing buffered
				// bytes out of the stream.
				WaitUnwrapped(dataStream.WriteAsync(sendData, 0, sendData.Length, _cancellationToken));
				WaitUnwrapped(dataStream.FlushAsync(_cancellationToken));
			});
		}
		
		private Tuple<TimeFrame /*duration*/, int/*sendSize*/, string/*errorCode*/, Exception/*exception*/>
			SafeUdpDataSendAndTime(IUdpClient client, byte[] sendData) {
			return SafeDataSendAndTime<IUdpClient>(client, sendData, 
				(client_, sendData_) => {
				// On a connected client SendAsync sends the whole payload as a single datagram to
				// the connected endpoint.
				WaitUnwrapped(client.SendAsync(sendData, sendData.Length));
			});
		}
		
		// Waits for the task, or throws OperationCanceledException when the session is cancelled first. A
		// failed task throws its own exception, not an AggregateException, so the callers can map it.
		private void WaitUnwrapped(Task task) {
			// WaitAny throws OperationCanceledException when the token fires first, but it does
			// not cancel the task it was waiting on.
			Task.WaitAny(new[] { task }, _cancellationToken);
			// If the task itself was cancelled, GetResult throws TaskCanceledException, which the
			// callers' OperationCanceledException catches also handle.
			task.GetAwaiter().GetResult();
		}
		
		/// <summary>
		/// Wraps the TCP client's stream in an SSL stream and runs the client handshake inside a
		/// timed block. The SSL stream is returned even on failure, alongside the mapped error.
		/// </summary>
		private Tuple<TimeFrame/*duration*/, ISslStream/*sslStream*/, string/*errorCode*/, Exception/*exception*/>
			SafeNegotiateAndTimeSecureConnection(ITcpClient client, string hostName) {
			RemoteCertificateValidationCallback fnRemoteValidationCallback = (sender_, cert_, chain_, sslPolicyErrors_) => {
				// Returning false makes the handshake fail with an AuthenticationException, which
				// is mapped below to the secure authentication code; IgnoreSslErrors accepts any
				// certificate.
				return Policy.IgnoreSslErrors || (sslPolicyErrors_ == SslPolicyErrors.None);
			};
			
			// Picks the client certificate: first one whose Issuer equals an acceptable issuer
			// name, otherwise the first local certificate, otherwise null so no client certificate
			// is offered.
			LocalCertificateSelectionCallback fnLocalCertSelectionCallback = (sender_, targetHost_, localCerts_, remoteCert_,
			                                                                  acceptableIssuers_) => {
				_cancellationToken.ThrowIfCancellationRequested();
				
				// use a certificate with one of the specified issuers
				if ((acceptableIssuers_ != null) && (acceptableIssuers_.Length > 0) && (localCerts_ != null) &&
				    (localCerts_.Count > 0)) {
					foreach (X509Certificate certificate in localCerts_) {
						_cancellationToken.ThrowIfCancellationRequested();
						
						// Array.IndexOf uses string equality, so issuer names must match character
						// for character, case included.
						if (Array.IndexOf(acceptableIssuers_, certificate.Issuer) != -1) {
							
							return certificate;
						}
					}
				}
			
				if ((localCerts_ != null) && (localCerts_.Count > 0)) {
					// If we could not find the specific issuer listed in one of the certs then we will return the first one in the list.
					return localCerts_[0];
				}

				return null;
			};

			string errorCode = null;
			Exception exception = null;
			ISslStream sslStream = null;

			TimeFrame duration = Context.TimingProvider.TimeExecution(() => {
				try {
					_cancellationToken.ThrowIfCancellationRequested();

					// Create SSL stream handler
					sslStream = Context.SocketsProvider.CreateSslStream(
						client.GetStream(),
						true,
						fnRemoteValidationCallback,
						fnLocalCertSelectionCallback,
						Policy.DefaultEncryptionPolicy);

					// Start the negotiation process by authenticating
					// The host name passed here is the name the server certificate is checked
					// against, so it must be the name from the URL, not the resolved address.
					sslStream.AuthenticateAsClient(hostName, Policy.Certificates, Policy.DefaultSecureProtocols,
					                               Policy.DefaultSecureCheckCertificateRevocation);
				}
				catch (AuthenticationException authEx) {
					// Only AuthenticationException gets the secure code; other handshake failures
					// such as IOException fall to the internal-failure code below.
					errorCode = "common.results.error.secure-authentication-failure";
					exception = authEx;
				}
				catch (AggregateException aggregateException) when (aggregateException.InnerExceptions
					.Any(ex_ => ex_.GetType() == typeof(OperationCanceledException))) {
					errorCode = "common.results.error.other.too-much-time";
					exception = aggregateException;
				}
				catch (OperationCanceledException opCancelEx) {
					errorCode = "common.results.error.other.too-much-time";
					exception = opCancelEx;
				}
				catch (Exception ex) {
					errorCode = "common.results.error.unknown-internal-failure";
					exception = ex;
				}
			});

			return Tuple.Create(duration, sslStream, errorCode, exception);
		}

		/// <summary>
		/// Times name resolution through the DNS provider and keeps only the address from its
		/// result. Argument and socket errors become specific codes; any other exception is not
		/// caught here and reaches DoGet's catch blocks.
		/// </summary>
		private Tuple<TimeFrame/*duration*/, IPAddress/*address*/, string/*errorCode*/, Exception/*exception*/>
		SafeTimedResolveHost(string hostNameOrAddress) {
			string errorCode = null;
			Exception exception = null;
			IPAddress address = null;

			TimeFrame duration = Context.TimingProvider.TimeExecution(() => {
				try {
					// Attempt name resolution to get IP-address	
					address = Context.DnsProvider.TimedResolveHost(hostNameOrAddress,
					                                               Policy.DnsAddressSelectionStrategy).Item2;
				}
				catch (ArgumentNullException argEx) {
					// ArgumentNullException and ArgumentOutOfRangeException derive from
					// ArgumentException, so they are caught before it to keep their own codes.
					errorCode = "common.results.error.missing-host-name-or-address";
					exception = argEx;
				}
				catch (ArgumentOutOfRangeException argOutRangEx) {
					errorCode = "common.results.error.host-name-too-long";
					exception = argOutRangEx;
				}
				catch (ArgumentException argEx) {
					errorCode = "common.results.error.invalid-host-name";
					exception = argEx;
				}
				catch (SocketException sockEx) {
					errorCode = "common.results.error.dns-resolution-failure";
					exception = sockEx;
				}
			});

			return Tuple.Create(duration, address, errorCode, exception);
		}

		/// <summary>
		/// Returns an encoding name for HTTP replies whose Content-Type value contains "text", and
		/// null otherwise, which sends the reply to the raw buffer. The charset value is taken up
		/// to the next CRLF, and a text type without one falls back to utf-8.
		/// </summary>
		private static string ProcessHttpResponse(byte[] responseData) {
			string encodingText = null;
			
			// "text" is looked for in the value of the Content-Type header only. Header names are
			// case-insensitive: the name is found in a lower-cased ASCII copy with the same offsets.
			var tupleFindContentType = responseData.Select(b => (b >= 'A' && b <= 'Z') ? (byte)(b + 32) : b).ToArray().FindIndexOfSequence(ContentTypeBytes);
			// Example: "HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\n" matches at
			// 15, where the CRLF after the status line starts; Item2 of the terminator search is
			// then the value bytes from 31 up to the next CRLF, "text/plain; charset=utf-8".
			var contentTypeValue = (tupleFindContentType.Item1 == -1) ? null : responseData.FindIndexOfSequence(
				HttpHeaderTerminationSeqBytes, tupleFindContentType.Item1 + ContentTypeBytes.Length).Item2;
			var tupleFindContentTypeText = contentTypeValue.FindIndexOfSequence(ContentTypeTextBytes);
			if (tupleFindContentTypeText.Item1 != -1) {
				// charset= is searched from the start of the whole response, case-sensitively, not
				// only within the Content-Type value; in the example its value runs to the CRLF
				// and gives "utf-8".
				var tupleFindCharSetText = responseData.FindIndexOfSequence(CharacterSetBytes);
				if (tupleFindCharSetText.Item1 != -1) {
					var startIndex = tupleFindCharSetText.Item1 + CharacterSetBytes.Length;
					
					var tupleFindCharSetEnd = responseData.FindIndexOfSequence(HttpHeaderTerminationSeqBytes, startIndex);
					encodingText = System.Text.Encoding.UTF8.GetString(tupleFindCharSetEnd.Item2);
				}
				else {
					// Text, but no encoding
					encodingText = Utf8EncodingText;
				}
			}

			return encodingText;
		}

		/// <summary>
		/// Takes the value of the first encoding=" attribute up to the closing double quote, so
		/// encoding="ISO-8859-1" gives ISO-8859-1. Without that attribute, or with it in single
		/// quotes, utf-8 is assumed.
		/// </summary>
		private static string ProcessXmlResponse(byte[] responseData) {
			string encodingText = null;
			
			var tupleFindEncoding= responseData.FindIndexOfSequence(XmlEncodingTextBytes);
			if (tupleFindEncoding.Item1 != -1) {
				var startIndex = tupleFindEncoding.Item1 + XmlEncodingTextBytes.Length;
				
				var tupleFindCharSetEnd = responseData.FindIndexOfSequence(XmlEncodingTerminationSeqBytes, startIndex);
				encodingText = System.Text.Encoding.UTF8.GetString(tupleFindCharSetEnd.Item2);
			}
			else {
				// Text, but no XML encoding
				encodingText = Utf8EncodingText;
			}

			return encodingText;
		}

		private static string ProcessJsonResponse(byte[] responseData) {
			// Inside a *JSON* message, the assumption is that the message is UTF8 encoded
			return Utf8EncodingText;
		}

		/// <summary>
		/// Tests each signature at offset 0 of the reply, case-sensitively, so a reply starting
		/// "http/1.1" or with whitespace before "{" is not recognised. A matched routine that
		/// returns null, such as HTTP with a non-text type, leaves the data raw like an
		/// unrecognised reply.
		/// </summary>
		private Tuple<EncodedDataBuffer /*responseDataEnc*/, byte[] /*responseData*/, string/*errorCode*/,
			Exception/*exception*/> ClassifyResponseContent(byte[] responseData) {
			// Attempt to determine if the received content can be interpreted as 'human-readable' text,
			// guess the encoding, and generate an EncodedDataBuffer; otherwise, treat the response data as a raw buffer
			string encodingText = null;
			EncodedDataBuffer responseDataEnc = null;
			byte[] responseDataRaw = null;
			Exception exception = null;
			string errorCode = null;
			
			try {
				foreach (var entry in ResponseDataSniffingCallTable) {
					_cancellationToken.ThrowIfCancellationRequested();
					// The first occurrence being at index 0 means the data starts with the
					// signature.
					if (responseData.FindIndexOfSequence(entry.Key).Item1 == 0) {
						encodingText = entry.Value(responseData);
						break;
					}
				}

				if (encodingText != null) {
					responseDataEnc = new EncodedDataBuffer(responseData) {
						EncodingWebName = encodingText
					};
				}
				else {
					responseDataRaw = responseData;
				}
			}
			catch (AggregateException aggregateException) when (aggregateException.InnerExceptions
				.Any(ex_ => ex_.GetType() == typeof(OperationCanceledException))) {
				errorCode = "common.results.error.other.too-much-time";
				exception = aggregateException;
			}
			catch (OperationCanceledException opCancelEx) {
				errorCode = "common.results.error.other.too-much-time";
				exception = opCancelEx;
			}
			catch (Exception ex) {
				errorCode = "common.results.error.unknown-internal-failure";
				exception = ex;
			}

			return Tuple.Create(responseDataEnc, responseDataRaw, errorCode, exception);
		}

		/// <summary>
		/// Derives the settings purely from the scheme: the secure scheme turns on TLS, the UDP
		/// scheme selects UDP, and any other scheme means plain TCP.
		/// </summary>
		private Tuple<string/*hostNameOrAddress*/, IPPort/*port*/, bool/*tls*/, bool/*udp*/> GetSettingsFromUrl(Uri url) {
			bool secure = url.Scheme == Constants.MonitorSecureSchemeId;
			IPPort port = (IPPort) url.Port;
			// Uri.Port is -1 when no port is given and the scheme has no known default; a port
			// equal to IPPort.Undefined is replaced by the secure or plain policy default.
			if (port == IPPort.Undefined) {
				port = secure ? Policy.DefaultSecurePort : Policy.DefaultPort;
			}
			bool udp = url.Scheme == Constants.MonitorUdpSchemeId;
			
			// DnsSafeHost drops the brackets around IPv6 literals, so the value can go straight to
			// the resolver and to the TLS host check.
			return Tuple.Create(url.DnsSafeHost, port, secure, udp);
		}


	}
}

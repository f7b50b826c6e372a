/*
 * Handles relay messages that carry storage commands for one network address. ProcessRequest reads
 * a command from the front of the request body, sends PUT and GET to their handlers, and returns a
 * reply message at once; its body is written later by background work. GET fetches content from
 * CUBEFunctionDriver on a separate task, then writes a serialized result followed by the content
 * bytes. PUT hands the rest of the request stream to the driver, and its continuation writes a
 * result naming this service's Address as the only locator. Every step is logged through the two
 * TraceIO overloads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Storage.Abstract;
using BRIVOTEC.Storage.Data;
using BRIVOTEC.Storage.Serialization;
using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using Common;
using Common.Stateful;

namespace BRIVOTEC.Storage
{
    class CUBE4751StorageService : StatefulObject, IStorageService
    {
        #region Constructor
        /// <summary>
        /// Address is required; it becomes the single content locator in every successful PUT
        /// result.
        /// </summary>
        public CUBE4751StorageService(NetworkAddress address)
        {
            Address = address ?? throw new ArgumentNullException(nameof(address));
        }
        #endregion

        #region Interface IStorageService
        public NetworkAddress Address { get; }
        #endregion

        #region Storage I/O Tracing
        /// <summary>
        /// This returns true, so both TraceIO overloads submit a log entry on every call.
        /// </summary>
        private Boolean ShowIO => true;

        private void TraceIO(String action, StorageCommand command, Object parameters)
        {
            if (ShowIO)
            {
                Log.Create(LogSeverity.network)
                    .WithHeader("M4769-03: CUBE storage " + action + " ====> " + DigestFormatter.To20String(command.ContentKey))
                    .WithFormattedData(parameters)
                    .Submit();
            }
        }

        /// <summary>
        /// The severity is restraint when error is null and anomaly otherwise; a null ContentKey
        /// only leaves the digest out of the header, but result itself must not be null.
        /// </summary>
        private void TraceIO(String action, StorageActionResult result, Exception error)
        {
            if (ShowIO)
            {
                Log.Create((error == null) ? LogSeverity.restraint : LogSeverity.anomaly)
                    .WithHeader("M4769-03: CUBE storage " + action + " <==== " + (result.ContentKey == null ? null : DigestFormatter.To20String(result.ContentKey)))
                    .WithFormattedData(result)
                    .WithExceptionData(error)
                    .Submit();
            }
        }
        #endregion

        #region Message Processing
        /// <summary>
        /// Dispatch a CUBE storage service request.
        /// </summary>
        public Message ProcessRequest(IFunctionCallContext fcc, Message message)
        {
            Message result;

            if (message is RelayMessage request)
            {
                var stream = request.Body;

                // The parameters come from the front of the body stream, so this read must happen
                // first; for PUT the same stream, now past the parameters, goes on to the driver.
                var command = new StorageCommandSerializer().DeserializeParameters(stream);

                switch (command)
                {
                    case PutRelayParameters put:
                        result = PUT_Start(fcc, request, stream, put);
                        break;

                    case GetRelayParameters get:
                        result = GET_Start(fcc, request, get, stream);
                        break;

                    // Only PUT and GET are dispatched; any other command throws, and no reply is
                    // produced.
                    default:
                        throw new NotSupportedException("E4078-03: storage command [" + command + "] was not supported.");
                }
            }
            else
            {
                throw new NotSupportedException("E4751-05: storage message [" + message + "] was not accepted.");
            }

            return result;
        }
        #endregion

        #region GET Message Processing
        /// <summary>
        /// Handle content download request.
        /// </summary>
        private RelayMessage GET_Start(IFunctionCallContext fcc, RelayMessage request, GetRelayParameters get, RelayStream input)
        {
            GetParameters parameters = new GetParameters();
            parameters.ContentKey = get.ContentKey;

            TraceIO("GET", get, parameters);

            // The reply is built and returned before any body is written, so the caller holds it
            // while GET_Work fills it in.
            RelayMessage response = PrepareResponse(request);
            // GET_Work catches its own exceptions, so nothing from this task reaches the caller.
            Task.Factory.StartNew(() => GET_Work(fcc, response, parameters));

            return response;
        }

        /// <summary>
        /// async void: the caller cannot observe an exception, so errors while writing the reply
        /// are logged here and the reply is still ended by the flush.
        /// </summary>
        private async void GET_Work(IFunctionCallContext fcc, RelayMessage response, GetParameters parameters)
        {
            Stream content = null;

            Exception error = null;

            GetRelayResult result = new GetRelayResult();
            result.ContentKey = parameters.ContentKey;

            try
            {
                content = CUBEFunctionDriver.Get(fcc, parameters);
                // BytesReceived records the stream length before any copying, so it is reported
                // even if the copy later fails.
                result.BytesReceived = content.Length;
            }
            catch (Exception x)
            {
                error = x.PruneToSignificant();

                Warning(true, "W4753-15: CUBE storage GET error: " + error.Message, error);

                result.ErrorMessage = error.Message;
                // On a fetch failure content stays null, so the reply carries only this Internal
                // status and no content bytes.
                result.Status = RelayStatus.Internal;
            }

            try
            {
                // The result header is written before the content, so a reader sees the status and
                // length first, then the raw bytes.
                CommandSerializer.SerializeResult(response.Body, result);

                if (content != null)
                {
                    await content.CopyToAsync(response.Body);
                }
            }
            catch (Exception x)
            {
                // A write failure replaces the earlier error for tracing, but result is left as
                // already serialized.
                error = x.PruneToSignificant();

                Warning(true, "W4753-15: CUBE storage GET error: " + error.Message, error);
            }
            finally
            {
                content?.Dispose();
            }

            TraceIO("GET", result, error);

            try
            {
                // The flush has its own try, so a failed flush is logged and does not escape the
                // async void method.
                response.Body.Flush();
            }
            catch (Exception x)
            {
                Exception flushError = x.PruneToSignificant();

                Warning(true, "W4753-15: CUBE storage GET error: " + flushError.Message, flushError);
            }
        }
        #endregion

        #region PUT Message Processing
        /// <summary>
        /// Handle content upload request.
        /// </summary>
        private RelayMessage PUT_Start(IFunctionCallContext fcc, RelayMessage request, RelayStream input, PutRelayParameters put)
        {
            PutParameters parameters = new PutParameters();
            parameters.ContentKey = put.ContentKey;
            parameters.ContentLength = put.ContentLength;

            TraceIO("PUT", put, parameters);

            RelayMessage response = PrepareResponse(request);

            // Start asynchronous task ...
            CUBEFunctionDriver.Put(fcc, input, parameters).ContinueWith(
                t => Continue_PUT(t, response));

            // The reply returns before the driver finishes; Continue_PUT writes its body when the
            // upload task ends in any state.
            return response;
        }

        private void Continue_PUT(Task<PutResponse> task, RelayMessage response)
        {
            PutResponse put;

            PutRelayResult result = new PutRelayResult();

            Exception error = null;

            try
            {
                // A faulted task has a non-null Exception, which is pruned, wrapped and caught
                // below. A cancelled task has a null Exception, but task.Result then throws, so it
                // also ends as Failed.
                error = task.Exception;

                if (error != null)
                {
                    error = error.PruneToSignificant();

                    throw new ApplicationException("E4751-06: CUBE function PUT failed.", error);
                }

                put = task.Result;

                result.ContentKey = put.ContentKey;
                result.BytesReceived = put.ContentLength;

                // PROTOTYPE: return route to storage service.
                result.Locators = new [] { Address }.Select(e => new StorageContentLocator { Location = e }).Cast<IContentLocator>().ToList();
            }
            catch (Exception x)
            {
                error = x.PruneToSignificant();

                result.ErrorMessage = error.ToSummaryString();
                // Failures use Failed here, while GET failures use Internal.
                result.Status = RelayStatus.Failed;
            }

            TraceIO("PUT", result, error);

            // Write status response ...
            new StorageCommandSerializer().SerializeResult(response.Body, result);
            // A PUT reply body holds only the serialized result; there is no content after it.
            response.Body.Flush();
        }
        #endregion

        #region Support
        /// <summary>
        /// Create a response addressed back to the sender of the request.
        /// </summary>
        private RelayMessage PrepareResponse(RelayMessage request)
        {
            // Sender and recipient are swapped so the reply goes back to the requester, and the
            // request timestamp is carried along.
            RelayMessage response = new RelayMessage(null);

            // PROTOTYPE: Roles are switched. IDs are not switched.
            response.Recipient = request.Sender;
            response.Sender = request.Recipient;

            response.RequestTimestamp = request.Timestamp;

            return response;
        }
        #endregion

        #region Internal
        /// <summary>
        /// Shared by GET_Work; ProcessRequest and Continue_PUT each create their own serializer
        /// instead.
        /// </summary>
        private readonly static StorageCommandSerializer CommandSerializer = new StorageCommandSerializer();
        #endregion
    }
}

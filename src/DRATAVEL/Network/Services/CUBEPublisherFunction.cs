using System;
using System.Threading.Tasks;
using Common;
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Publisher;
using Serialization.OBTANOR;

namespace DRATAVEL.Network.Services
{
    /// <summary>
    /// Contains the CUBE publisher function.
    /// </summary>
    /// <status>Draft</status>
    internal static class CUBEPublisherFunction
    {
        /// <summary>
        /// Accepts a CUBE archiver publisher request.
        /// </summary>
        /// <param name="fcc">
        /// A <see cref="IFunctionCallContext"/> that represents
        /// the CUBE function call context.
        /// </param>
        /// <param name="content">
        /// A <see cref="byte"/> array that contains the input content, evaluated
        /// by this method.
        /// </param>
        /// <returns>
        /// A <see cref="byte"/> array that contains the rendered content.
        /// </returns>
        /// <status>Tested</status>
        public static async Task<byte[]> Accept(
            IFunctionCallContext fcc, byte[] content)
        {
            var serializer = DRATAVELFactory.GetSerializer();
            PublisherRequest request;
            PublisherResponse response;

            try
            {
                // Decode failures, a missing publisher and publisher faults all go to the catch,
                // so the caller always gets a serialized response.
                request = serializer.DeserializeFromBuffer<PublisherRequest>(
                    content);

                var publisher = fcc.Dispatcher.Publisher;
                // When the dispatcher has no publisher configured, the request is rejected as
                // unsupported.
                if (publisher != null)
                    response = await publisher.Accept(fcc, request);
                else
                    throw new NotSupportedException("E4981-17: CUBE publisher " +
                        "service was not supported.");
            }
            catch (Exception exception)
            {
                exception = exception.PruneToSignificant();
                response = new PublisherResponse();
                // Clients tell failures apart by Disposition "error" together with the summary
                // message.
                response.Disposition = "error";
                response.ErrorMessage = exception.ToSummaryString();
                Log.Create(LogSeverity.warning)
                    .WithHeader("E4981-16: CUBE publisher accept error: " +
                        exception.Message)
                    .WithExceptionData(exception)
                    .Submit();
            }

            var result = serializer.SerializeToArray(response);
            return result;
        }

        /// <summary>
        /// Replicates a publication for CUBE production replication.
        /// </summary>
        /// <param name="request">
        /// A <see cref="PublisherRequest"/> that represents the request
        /// instance.
        /// </param>
        public static void ReplicatePublication(PublisherRequest request)
        {
            return;
        }
    }
}

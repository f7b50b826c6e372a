/*
 * Carries an error message and a status code, defaulting to null and zero.
 */
using Common;

namespace DRATAVEL.Data
{
    public class ErrorIndication
    {

        public string ErrorMessage = null;
        public ErrorStatusCode StatusCode = 0;

        public ErrorIndication() { }

    }
}

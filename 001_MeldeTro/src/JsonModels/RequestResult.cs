/*
 * Base result of a request: a success flag and an ErrorCodes value.
 */
using MeldeTro;

namespace MeldeTro.JsonModels {
    public class RequestResult {
        public bool IsSuccess { get; set; }
        public ErrorCodes Code { get; set; }
    }
}

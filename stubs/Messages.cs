using System;

namespace MonoTouch.Design
{
    public record ConnectionAttributes
    {
        public string XcodeAppRoot { get; set; }
        public string Device { get; set; }
    }

    public class CommandRequest { }

    public class SshRequest : CommandRequest
    {
        public ConnectionAttributes Attributes { get; set; }
        public CommandRequest Request { get; set; }
    }

    public class InitializeRequest : CommandRequest
    {
        public string XcodePath { get; set; }
    }

    public class FetchConnectionAttributesRequest : CommandRequest { }

    public class ConvertDocumentRequest : CommandRequest
    {
        public string Format { get; set; }
        public string Xml { get; set; }
    }

    public class CreateSessionRequest : CommandRequest { }
    public class RecycleRequest : CommandRequest { }
    public class KillRequest : CommandRequest { }

    public class CommandResponse { }
    public class InitializeResponse : CommandResponse { }

    public class FetchConnectionAttributesResponse : CommandResponse
    {
        public ConnectionAttributes[] Payload { get; set; }
    }

    public class ConvertDocumentResponse : CommandResponse
    {
        public string Payload { get; set; }
    }

    public class RecycleResponse : CommandResponse { }
    public class KillResponse : CommandResponse { }
    public class ErrorResponse : CommandResponse { }

    public class InvalidXcodeErrorResponse : ErrorResponse
    {
        public InvalidXcodeErrorResponse(string xcodePath)
        {
            XcodePath = xcodePath;
        }

        public string XcodePath { get; }
    }

    public class InvalidSessionErrorResponse : ErrorResponse { }
    public class PartialReloadFailedErrorResponse : ErrorResponse { }
    public class CouldNotInitializeRendererResponse : ErrorResponse { }

    public class ExceptionErrorResponse : ErrorResponse
    {
        public ExceptionErrorResponse() { }

        public ExceptionErrorResponse(Exception e)
        {
            ExceptionText = e.ToString();
        }

        public string ExceptionText { get; set; }
    }
}

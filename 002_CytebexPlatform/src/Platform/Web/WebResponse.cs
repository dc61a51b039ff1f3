/*
 * Immutable result of a web call: status, deserialized object, HTTP code and an optional error
 * code, with IsSuccessful checking only the status and ToString giving a one-line form.
 */
using System.Net;
using Newtonsoft.Json;

namespace Cytebex.Platform.Web
{
	public class WebResponse<T>
	{
		public readonly ResponseStatus ResponseStatus;
		public readonly T ResponseObject;
		public readonly HttpStatusCode ResponseCode;
        public readonly DotNetCustomError DotNetCustomError;

        public WebResponse(ResponseStatus responseStatus, T responseObject, HttpStatusCode responseCode, DotNetCustomError dotNetCustomError = null)
		{
			this.ResponseStatus = responseStatus;
			this.ResponseObject = responseObject;
			this.ResponseCode = responseCode;
            this.DotNetCustomError = dotNetCustomError;
        }

        /// <summary>
        /// Status-only form leaves the object at default, the HTTP code at 0 and the error null.
        /// </summary>
        public WebResponse(ResponseStatus responseStatus) : this(responseStatus, default, default)
        {
        }

        public bool IsSuccessful()
        {
            return this.ResponseStatus == ResponseStatus.Successful;
        }

        public override string ToString()
        {
          // A null object is printed as the word null.
          string responseObject = ResponseObject == null ? "null" : $"{ResponseObject.ToString()}";
          return $"{nameof(WebResponse<T>)}({nameof(this.ResponseStatus)}={this.ResponseStatus} {nameof(ResponseCode)}={ResponseCode} {nameof(ResponseObject)}={responseObject} {nameof(DotNetCustomError)}{nameof(DotNetCustomError.Code)}={DotNetCustomError?.Code})";
        }
  }


  public class DotNetCustomError
  {
    /// <summary>
    /// Newtonsoft.Json fills Code from the JSON "code" field.
    /// </summary>
    [JsonProperty(PropertyName = "code")]
    public string Code;
  }
}

/*
 * Wraps a hub HTTP API for device images, image streams and system checks. Each async method
 * checks its required ids, builds a relative URL under "v1/devices/{deviceId}" or
 * "v1/system/checks" with each id escaped, and sends it through the shared _httpClient. It then
 * copies the response headers into a dictionary and branches on the numeric status code. Success
 * returns a typed object, a FileResponse that keeps the live response stream open, or nothing. A
 * 404 on some endpoints becomes a HubApiException<ErrorInfo>, and any other status becomes a
 * HubApiException carrying the body text and headers. The overloads without a token forward
 * CancellationToken.None, and the code needs no order between calls beyond sharing _httpClient and
 * JsonSerializerSettings.
 */
using System = global::System;

namespace Jalsavo.ElementsHub.ControlPanel.Hub.Generated {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class GeneratedHubClient 
    {
        /// <summary>
        /// Fetches one image for a device source as raw bytes, with an optional exposure query
        /// value. On 200 or 206 it returns a FileResponse that holds the unbuffered response
        /// stream, so the HTTP response stays open until that FileResponse is released. Every other
        /// status, including 404, raises the generic HubApiException, because this method has no
        /// typed 404 branch.
        /// </summary>
        public virtual async global::System.Threading.Tasks.Task<FileResponse> GetImageAsync(string deviceId, string sourceKey, double? exposureTimeMilliseconds, global::System.Threading.CancellationToken cancellationToken)
        {
            // The null checks run before any request object exists, so a null id fails without
            // touching the network. Empty strings are not rejected here and go on into the path.
            if (deviceId == null)
                throw new global::System.ArgumentNullException("deviceId");

            if (sourceKey == null)
                throw new global::System.ArgumentNullException("sourceKey");

            // The client comes from the shared field. disposeClient_ starts false and no path in
            // this method sets it true, so the finally below never disposes the shared client.
            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                // The request is disposed when this block exits. That includes the success path
                // after the FileResponse is built, and it does not affect the separate response
                // object handed to the FileResponse.
                using (var request_ = new global::System.Net.Http.HttpRequestMessage())
                {
                    request_.Method = new global::System.Net.Http.HttpMethod("GET");
                    // The Accept header asks for a binary body. Error bodies are still read as
                    // text further down, whatever type they come back as.
                    request_.Headers.Accept.Add(global::System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/octet-stream"));
                    
                    var urlBuilder_ = new global::System.Text.StringBuilder();
                    urlBuilder_.Append("v1/devices/");
                    // Uri.EscapeDataString keeps each id inside its own path segment. For example,
                    // "cam 1/a" becomes "cam%201%2Fa", so a slash in an id cannot add a path
                    // level.
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(deviceId, global::System.Globalization.CultureInfo.InvariantCulture)));
                    urlBuilder_.Append("/images/");
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(sourceKey, global::System.Globalization.CultureInfo.InvariantCulture)));
                    // The '?' is always appended. Each optional pair ends with '&', and the length
                    // decrement below trims the last character whichever one it is.
                    urlBuilder_.Append('?');
                    // The pair is written only when a value is given; null leaves the query empty.
                    if (exposureTimeMilliseconds != null)
                    {
                        urlBuilder_.Append(global::System.Uri.EscapeDataString("exposureTimeMilliseconds")).Append('=').Append(global::System.Uri.EscapeDataString(ConvertToString(exposureTimeMilliseconds, global::System.Globalization.CultureInfo.InvariantCulture))).Append('&');
                    }
                    // This drops the trailing separator. With no exposure,
                    // "v1/devices/d/images/s?" becomes "v1/devices/d/images/s". If the exposure
                    // converts to "12.5", "...?exposureTimeMilliseconds=12.5&" loses the final
                    // '&'.
                    urlBuilder_.Length--;
                    
                    var url_ = urlBuilder_.ToString();
                    // The built path has no scheme, so RelativeOrAbsolute yields a relative URI.
                    // HttpClient resolves it against its BaseAddress and throws
                    // InvalidOperationException on send if that address is not set.
                    request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);
                    
                    // ResponseHeadersRead makes SendAsync complete once the headers arrive and
                    // leaves the body unread. This is what lets the image stream be handed out
                    // without buffering. The token covers the send and the header wait.
                    var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    // The flag defaults to true so that an exception or an error status disposes
                    // the response in the finally. Only the successful file path clears it.
                    var disposeResponse_ = true;
                    try
                    {
                        // Response headers are copied first and content headers second. An entry
                        // with the same key in both ends up with the content-header value, and the
                        // dictionary's default comparer makes key lookups case-sensitive.
                        var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        // Content can be null, so its headers are read only when it exists;
                        // otherwise only the response headers are kept.
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach (var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        
                        // The status enum is cast to int so that unnamed codes such as 299 still
                        // compare numerically and fall through to the generic error branch.
                        var status_ = (int)response_.StatusCode;
                        // 206 Partial Content is accepted exactly like 200 and also produces a
                        // FileResponse.
                        if (status_ == 200 || status_ == 206)
                        {
                            // A missing body becomes Stream.Null, so the FileResponse always
                            // receives a non-null stream. The token is also passed to the stream
                            // read.
                            var responseStream_ = response_.Content == null ? global::System.IO.Stream.Null : await ReadAsStreamAsync(response_.Content, cancellationToken).ConfigureAwait(false);
                            var fileResponse_ = new FileResponse(status_, headers_, responseStream_, null, response_);
                            // This already matches the initial value; the client is left alone
                            // either way.
                            disposeClient_ = false;
                            disposeResponse_ = false; // response and client are disposed by FileResponse
                            return fileResponse_;
                        }
                        else
                        {
                            // The body is read as text only when content exists, so responseText_
                            // can be null in the exception. The status number is embedded in the
                            // message, for example "(500)".
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
                            throw new HubApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        // This runs on return and on throw, and disposes the response unless
                        // ownership passed to a FileResponse.
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                // This never runs in this method, because the flag is only ever false.
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// Forwards CancellationToken.None, so a call made through this overload cannot be
        /// cancelled by the caller.
        /// </summary>
        public virtual global::System.Threading.Tasks.Task<global::System.Collections.Generic.ICollection<ImageStreamResponse>> GetActiveStreamsAsync(string deviceId)
        {
            return GetActiveStreamsAsync(deviceId, global::System.Threading.CancellationToken.None);
        }

        /// <returns>OK</returns>
        /// <exception cref="HubApiException">A server side error occurred.</exception>
        public virtual async global::System.Threading.Tasks.Task<global::System.Collections.Generic.ICollection<ImageStreamResponse>> GetActiveStreamsAsync(string deviceId, global::System.Threading.CancellationToken cancellationToken)
        {
            // Only deviceId is required, because the list endpoint has no source segment.
            if (deviceId == null)
                throw new global::System.ArgumentNullException("deviceId");

            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                using (var request_ = new global::System.Net.Http.HttpRequestMessage())
                {
                    request_.Method = new global::System.Net.Http.HttpMethod("GET");
                    // The Accept header asks for JSON, since the success body is deserialized into
                    // a collection.
                    request_.Headers.Accept.Add(global::System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/json"));
                    
                    var urlBuilder_ = new global::System.Text.StringBuilder();
                    urlBuilder_.Append("v1/devices/");
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(deviceId, global::System.Globalization.CultureInfo.InvariantCulture)));
                    // This path has no trailing slash or query, so no trimming step is needed
                    // here.
                    urlBuilder_.Append("/image-streams");
                    
                    var url_ = urlBuilder_.ToString();
                    request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);
                    
                    // The headers-only completion is used here too; the body is consumed later by
                    // ReadObjectResponseAsync or ReadAsStringAsync inside this try.
                    var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    var disposeResponse_ = true;
                    try
                    {
                        var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach (var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        
                        var status_ = (int)response_.StatusCode;
                        if (status_ == 200)
                        {
                            // ReadObjectResponseAsync yields both the deserialized Object and the
                            // raw Text. The Text lets a failed or empty result still report what
                            // the server sent.
                            var objectResponse_ = await ReadObjectResponseAsync<global::System.Collections.Generic.ICollection<ImageStreamResponse>>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            // A body that deserializes to null is treated as an error and not
                            // returned as an empty list. The raw Text goes into the exception.
                            if (objectResponse_.Object == null)
                            {
                                throw new HubApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
                            }
                            return objectResponse_.Object;
                        }
                        else
                        {
                            // Any status other than 200, including 404, lands here because this
                            // endpoint has no typed error branch.
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
                            throw new HubApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        // The response is always disposed here, because no path in this method
                        // hands it off.
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// Forwards CancellationToken.None, so this overload cannot be cancelled.
        /// </summary>
        public virtual global::System.Threading.Tasks.Task<bool> StopStreamAsync(string deviceId, string sourceKey)
        {
            return StopStreamAsync(deviceId, sourceKey, global::System.Threading.CancellationToken.None);
        }

        /// <returns>OK</returns>
        /// <exception cref="HubApiException">A server side error occurred.</exception>
        public virtual async global::System.Threading.Tasks.Task<bool> StopStreamAsync(string deviceId, string sourceKey, global::System.Threading.CancellationToken cancellationToken)
        {
            // Both ids are required because they form two separate path segments.
            if (deviceId == null)
                throw new global::System.ArgumentNullException("deviceId");

            if (sourceKey == null)
                throw new global::System.ArgumentNullException("sourceKey");

            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                using (var request_ = new global::System.Net.Http.HttpRequestMessage())
                {
                    // DELETE carries no request body; only the Accept header is set.
                    request_.Method = new global::System.Net.Http.HttpMethod("DELETE");
                    request_.Headers.Accept.Add(global::System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/json"));
                    
                    var urlBuilder_ = new global::System.Text.StringBuilder();
                    urlBuilder_.Append("v1/devices/");
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(deviceId, global::System.Globalization.CultureInfo.InvariantCulture)));
                    urlBuilder_.Append("/image-streams/");
                    // For deviceId "d" and sourceKey "s", the final path is
                    // "v1/devices/d/image-streams/s".
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(sourceKey, global::System.Globalization.CultureInfo.InvariantCulture)));
                    
                    var url_ = urlBuilder_.ToString();
                    request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);
                    
                    var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    var disposeResponse_ = true;
                    try
                    {
                        var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach (var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        
                        var status_ = (int)response_.StatusCode;
                        if (status_ == 200)
                        {
                            // bool is a value type, so there is no null check; the deserialized
                            // Object is returned directly as the result.
                            var objectResponse_ = await ReadObjectResponseAsync<bool>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            return objectResponse_.Object;
                        }
                        else
                        if (status_ == 404)
                        {
                            // The 404 body is parsed as ErrorInfo. When it parses, the typed
                            // exception below exposes it as Result-style data to callers that
                            // catch HubApiException<ErrorInfo>.
                            var objectResponse_ = await ReadObjectResponseAsync<ErrorInfo>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            // If the 404 body yields no ErrorInfo, the plain exception is thrown
                            // instead, so callers catching only the typed form will miss this
                            // case.
                            if (objectResponse_.Object == null)
                            {
                                throw new HubApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
                            }
                            // The message is the fixed text "Not Found", and the status, raw text,
                            // headers and parsed ErrorInfo travel with the exception.
                            throw new HubApiException<ErrorInfo>("Not Found", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
                        }
                        else
                        {
                            // Every status other than 200 and 404 ends here with the body text.
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
                            throw new HubApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// Forwards CancellationToken.None to the cancellable overload.
        /// </summary>
        public virtual global::System.Threading.Tasks.Task<ImageStreamResponse> ConfigureStreamAsync(string deviceId, string sourceKey, ConfigureImageStreamRequest body)
        {
            return ConfigureStreamAsync(deviceId, sourceKey, body, global::System.Threading.CancellationToken.None);
        }

        /// <returns>OK</returns>
        /// <exception cref="HubApiException">A server side error occurred.</exception>
        public virtual async global::System.Threading.Tasks.Task<ImageStreamResponse> ConfigureStreamAsync(string deviceId, string sourceKey, ConfigureImageStreamRequest body, global::System.Threading.CancellationToken cancellationToken)
        {
            // Only the path ids are checked; body is not null-checked and is serialized as given.
            if (deviceId == null)
                throw new global::System.ArgumentNullException("deviceId");

            if (sourceKey == null)
                throw new global::System.ArgumentNullException("sourceKey");

            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                using (var request_ = new global::System.Net.Http.HttpRequestMessage())
                {
                    // The body is serialized before the URL is built, so a serialization failure
                    // throws before any request is sent. The options come from the class-wide
                    // JsonSerializerSettings.
                    var json_ = global::System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerSettings);
                    // The byte content becomes owned by the request and is disposed with it when
                    // the using block ends.
                    var content_ = new global::System.Net.Http.ByteArrayContent(json_);
                    // Content-Type lives on the content headers, not the request headers, which is
                    // why it is set on content_.
                    content_.Headers.ContentType = global::System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
                    request_.Content = content_;
                    request_.Method = new global::System.Net.Http.HttpMethod("POST");
                    request_.Headers.Accept.Add(global::System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/json"));
                    
                    var urlBuilder_ = new global::System.Text.StringBuilder();
                    urlBuilder_.Append("v1/devices/");
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(deviceId, global::System.Globalization.CultureInfo.InvariantCulture)));
                    urlBuilder_.Append("/image-streams/");
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(sourceKey, global::System.Globalization.CultureInfo.InvariantCulture)));
                    // The "/configure" suffix is the only path difference from the start call
                    // further down.
                    urlBuilder_.Append("/configure");
                    
                    var url_ = urlBuilder_.ToString();
                    request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);
                    
                    var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    var disposeResponse_ = true;
                    try
                    {
                        var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach (var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        
                        var status_ = (int)response_.StatusCode;
                        // 200 must carry a non-null ImageStreamResponse. A null result throws with
                        // the raw text, so the method never returns null.
                        if (status_ == 200)
                        {
                            var objectResponse_ = await ReadObjectResponseAsync<ImageStreamResponse>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (objectResponse_.Object == null)
                            {
                                throw new HubApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
                            }
                            return objectResponse_.Object;
                        }
                        else
                        if (status_ == 404)
                        {
                            // As with the stop call, a 404 is turned into
                            // HubApiException<ErrorInfo> when the body parses, and into a plain
                            // HubApiException when it does not.
                            var objectResponse_ = await ReadObjectResponseAsync<ErrorInfo>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (objectResponse_.Object == null)
                            {
                                throw new HubApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
                            }
                            throw new HubApiException<ErrorInfo>("Not Found", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
                        }
                        else
                        {
                            // Any remaining status, for example 400 or 500, becomes the generic
                            // exception with the body text.
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
                            throw new HubApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// Forwards CancellationToken.None to the cancellable snapshot overload.
        /// </summary>
        public virtual global::System.Threading.Tasks.Task<FileResponse> GetSnapshotAsync(string deviceId, string sourceKey)
        {
            return GetSnapshotAsync(deviceId, sourceKey, global::System.Threading.CancellationToken.None);
        }

        /// <summary>OK</summary>
        /// <exception cref="HubApiException">A server side error occurred.</exception>
        public virtual async global::System.Threading.Tasks.Task<FileResponse> GetSnapshotAsync(string deviceId, string sourceKey, global::System.Threading.CancellationToken cancellationToken)
        {
            // Both ids are required and are checked before the request is created.
            if (deviceId == null)
                throw new global::System.ArgumentNullException("deviceId");

            if (sourceKey == null)
                throw new global::System.ArgumentNullException("sourceKey");

            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                using (var request_ = new global::System.Net.Http.HttpRequestMessage())
                {
                    request_.Method = new global::System.Net.Http.HttpMethod("GET");
                    // The snapshot request asks for binary data, while a 404 body is still parsed
                    // as JSON ErrorInfo further down.
                    request_.Headers.Accept.Add(global::System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/octet-stream"));
                    
                    var urlBuilder_ = new global::System.Text.StringBuilder();
                    urlBuilder_.Append("v1/devices/");
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(deviceId, global::System.Globalization.CultureInfo.InvariantCulture)));
                    urlBuilder_.Append("/image-streams/");
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(sourceKey, global::System.Globalization.CultureInfo.InvariantCulture)));
                    // The path is "v1/devices/{deviceId}/image-streams/{sourceKey}/snapshot".
                    urlBuilder_.Append("/snapshot");
                    
                    var url_ = urlBuilder_.ToString();
                    request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);
                    
                    var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    var disposeResponse_ = true;
                    try
                    {
                        var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach (var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        
                        var status_ = (int)response_.StatusCode;
                        // This works like the image fetch: 200 and 206 both produce a FileResponse
                        // that owns the still-open response.
                        if (status_ == 200 || status_ == 206)
                        {
                            // Stream.Null stands in for missing content so the FileResponse
                            // constructor always gets a stream.
                            var responseStream_ = response_.Content == null ? global::System.IO.Stream.Null : await ReadAsStreamAsync(response_.Content, cancellationToken).ConfigureAwait(false);
                            var fileResponse_ = new FileResponse(status_, headers_, responseStream_, null, response_);
                            disposeClient_ = false;
                            disposeResponse_ = false; // response and client are disposed by FileResponse
                            return fileResponse_;
                        }
                        else
                        if (status_ == 404)
                        {
                            // Unlike the image fetch, this endpoint maps 404 to a typed ErrorInfo
                            // exception before falling back to the generic one.
                            var objectResponse_ = await ReadObjectResponseAsync<ErrorInfo>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (objectResponse_.Object == null)
                            {
                                throw new HubApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
                            }
                            throw new HubApiException<ErrorInfo>("Not Found", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
                        }
                        else
                        {
                            // Every other status reads the body as text for the exception.
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
                            throw new HubApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// Forwards CancellationToken.None to the cancellable start overload.
        /// </summary>
        public virtual global::System.Threading.Tasks.Task<ImageStreamResponse> StartStreamAsync(string deviceId, string sourceKey, StartImageStreamRequest body)
        {
            return StartStreamAsync(deviceId, sourceKey, body, global::System.Threading.CancellationToken.None);
        }

        /// <returns>OK</returns>
        /// <exception cref="HubApiException">A server side error occurred.</exception>
        public virtual async global::System.Threading.Tasks.Task<ImageStreamResponse> StartStreamAsync(string deviceId, string sourceKey, StartImageStreamRequest body, global::System.Threading.CancellationToken cancellationToken)
        {
            // Both ids are checked first; body is not checked.
            if (deviceId == null)
                throw new global::System.ArgumentNullException("deviceId");

            if (sourceKey == null)
                throw new global::System.ArgumentNullException("sourceKey");

            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                using (var request_ = new global::System.Net.Http.HttpRequestMessage())
                {
                    // The request body is serialized with the same shared settings as the
                    // configure call.
                    var json_ = global::System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerSettings);
                    var content_ = new global::System.Net.Http.ByteArrayContent(json_);
                    content_.Headers.ContentType = global::System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
                    request_.Content = content_;
                    request_.Method = new global::System.Net.Http.HttpMethod("POST");
                    request_.Headers.Accept.Add(global::System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/json"));
                    
                    var urlBuilder_ = new global::System.Text.StringBuilder();
                    urlBuilder_.Append("v1/devices/");
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(deviceId, global::System.Globalization.CultureInfo.InvariantCulture)));
                    urlBuilder_.Append("/image-streams/");
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(sourceKey, global::System.Globalization.CultureInfo.InvariantCulture)));
                    // The "/start" suffix and the request type are the only differences from the
                    // configure call.
                    urlBuilder_.Append("/start");
                    
                    var url_ = urlBuilder_.ToString();
                    request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);
                    
                    var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    var disposeResponse_ = true;
                    try
                    {
                        var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach (var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        
                        var status_ = (int)response_.StatusCode;
                        // The success and 404 handling is identical to the configure call: a
                        // non-null ImageStreamResponse is returned, and 404 becomes an ErrorInfo
                        // exception.
                        if (status_ == 200)
                        {
                            var objectResponse_ = await ReadObjectResponseAsync<ImageStreamResponse>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (objectResponse_.Object == null)
                            {
                                throw new HubApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
                            }
                            return objectResponse_.Object;
                        }
                        else
                        if (status_ == 404)
                        {
                            var objectResponse_ = await ReadObjectResponseAsync<ErrorInfo>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (objectResponse_.Object == null)
                            {
                                throw new HubApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
                            }
                            throw new HubApiException<ErrorInfo>("Not Found", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
                        }
                        else
                        {
                            // Statuses other than 200 and 404 raise the generic exception.
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
                            throw new HubApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// Forwards CancellationToken.None to the cancellable stream overload.
        /// </summary>
        public virtual global::System.Threading.Tasks.Task StreamImagesAsync(string deviceId, string sourceKey)
        {
            return StreamImagesAsync(deviceId, sourceKey, global::System.Threading.CancellationToken.None);
        }

        /// <returns>OK</returns>
        /// <exception cref="HubApiException">A server side error occurred.</exception>
        public virtual async global::System.Threading.Tasks.Task StreamImagesAsync(string deviceId, string sourceKey, global::System.Threading.CancellationToken cancellationToken)
        {
            // Both ids are required for the stream path.
            if (deviceId == null)
                throw new global::System.ArgumentNullException("deviceId");

            if (sourceKey == null)
                throw new global::System.ArgumentNullException("sourceKey");

            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                using (var request_ = new global::System.Net.Http.HttpRequestMessage())
                {
                    // No Accept header is set, so the server chooses the success content type. A
                    // 404 body is still read as ErrorInfo.
                    request_.Method = new global::System.Net.Http.HttpMethod("GET");
                    
                    var urlBuilder_ = new global::System.Text.StringBuilder();
                    urlBuilder_.Append("v1/devices/");
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(deviceId, global::System.Globalization.CultureInfo.InvariantCulture)));
                    urlBuilder_.Append("/image-streams/");
                    urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(sourceKey, global::System.Globalization.CultureInfo.InvariantCulture)));
                    urlBuilder_.Append("/stream");
                    
                    var url_ = urlBuilder_.ToString();
                    request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);
                    
                    // Because only the headers are awaited, the call completes as soon as the
                    // status line and headers arrive.
                    var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    var disposeResponse_ = true;
                    try
                    {
                        var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach (var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        
                        var status_ = (int)response_.StatusCode;
                        // On 200 the method returns without reading the body. The finally then
                        // disposes the response, so no stream data reaches the caller and the
                        // method only reports that the endpoint answered 200.
                        if (status_ == 200)
                        {
                            return;
                        }
                        else
                        if (status_ == 404)
                        {
                            // A 404 is parsed as ErrorInfo, like the other per-stream endpoints.
                            var objectResponse_ = await ReadObjectResponseAsync<ErrorInfo>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (objectResponse_.Object == null)
                            {
                                throw new HubApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
                            }
                            throw new HubApiException<ErrorInfo>("Not Found", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
                        }
                        else
                        {
                            // Any status other than 200 and 404 raises the generic exception.
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
                            throw new HubApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        // The response is disposed on every path here, including the 200 return.
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// Forwards CancellationToken.None to the cancellable system-check overload.
        /// </summary>
        public virtual global::System.Threading.Tasks.Task GetSystemCheckAsync()
        {
            return GetSystemCheckAsync(global::System.Threading.CancellationToken.None);
        }

        /// <returns>OK</returns>
        /// <exception cref="HubApiException">A server side error occurred.</exception>
        public virtual async global::System.Threading.Tasks.Task GetSystemCheckAsync(global::System.Threading.CancellationToken cancellationToken)
        {
            // There are no parameters to validate, so the method goes straight to the request.
            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                using (var request_ = new global::System.Net.Http.HttpRequestMessage())
                {
                    // No Accept header is sent and no body is read on success.
                    request_.Method = new global::System.Net.Http.HttpMethod("GET");
                    
                    var urlBuilder_ = new global::System.Text.StringBuilder();
                    // The path is fixed, with no escaped segments or query.
                    urlBuilder_.Append("v1/system/checks");
                    
                    var url_ = urlBuilder_.ToString();
                    request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);
                    
                    var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    var disposeResponse_ = true;
                    try
                    {
                        var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach (var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        
                        var status_ = (int)response_.StatusCode;
                        // Only exactly 200 counts as success. A 204, for example, falls to the
                        // error branch and throws.
                        if (status_ == 200)
                        {
                            return;
                        }
                        else
                        {
                            // The body text is captured when content exists and attached to the
                            // exception along with the headers.
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
                            throw new HubApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        // The response is never handed off here, so it is always disposed.
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                // The shared client is kept, because the flag stays false.
                if (disposeClient_)
                    client_.Dispose();
            }
        }
    }
}

/*
 * Exception for a failed API call that keeps the HTTP status code.
 */
using System.Net;

namespace Evrovia.Windows;
internal sealed class ApiException(string message, HttpStatusCode status) : Exception(message) {
	public HttpStatusCode Status { get; } = status;
}

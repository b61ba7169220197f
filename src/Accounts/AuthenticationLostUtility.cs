/*
 * Detects from web service errors and replies that the user's sign-in was lost, and triggers
 * reauthentication. Each public ValidateAuthentication overload reduces its input to a Set-Cookie
 * value and an unauthorized flag. The private string-and-bool overload then makes the decision: if
 * the reauthentication service reports the user signed in and either signal is present, it logs a
 * warning, calls HandleAuthenticationLost and returns false. A null input or an absent service
 * counts as valid. Nothing is cached; UserReauthenticationServiceProvider.Service is read on every
 * call.
 */
using System;
using System.Net;

using Sytato.Utility;
using Sytato.Utility.IfNotNull;
using Sytato.Utility.Json.Web;
using Sytato.Utility.Logging;
using Sytato.Utility.Net;

namespace Lorvinix.Mobile.Accounts
{
	/// <summary>
	/// Utility methods around the automatic reauthentication of a user.
	/// </summary>
	public static class AuthenticationLostUtility
	{
		private static readonly Logger Log = LogManager.GetLogger( typeof( AuthenticationLostUtility ).Name );

		#region Public methods

		/// <summary>
		/// Handle a lost authentication by calling into the system to reauthenticate the logged-in user.
		/// </summary>
		public static void HandleAuthenticationLost()
		{
			// Without a service there is nothing to call, so the lost sign-in is only noted at
			// debug level.
			var reauthenticationService = UserReauthenticationServiceProvider.Service;
			if( reauthenticationService == null )
			{
				Log.Debug( "FireAuthenticationLost: No reauthentication service; skipping" );
				return;
			}

			Log.Info( "FireAuthenticationLost calling Reauthenticate" );

			// Trigger an attempt to reauthenticate.
			reauthenticationService.Reauthenticate();
		}

		/// <summary>
		/// Determine if the given WebServiceException has a valid authentication state.
		/// </summary>
		/// <param name="exception">An authentication-aware exception from a web API provider.</param>
		/// <returns>True if the authentication is valid; false if it has been lost.</returns>
		public static bool ValidateAuthentication( this WebServiceException exception )
		{
			if( exception == null )
				return true;

			// Returning at once when headers and status fail means one exception triggers
			// reauthentication at most once, since the wrapped Response is checked only after that
			// first check passes.
			if( !ValidateAuthentication( exception.ResponseHeaders, exception.ResponseStatusCode ) )
				return false;

			return ValidateAuthentication( exception.Response );
		}

		/// <summary>
		/// Determine if the given WebServiceResponse has a valid authentication state.
		/// </summary>
		/// <param name="response">The WebServiceResponse to check.</param>
		/// <returns>True if the authentication is valid; false if it has been lost.</returns>
		public static bool ValidateAuthentication( this WebServiceResponse response )
		{
			if( response == null )
				return true;

			return ValidateAuthentication( response.Headers, response.StatusCode );
		}

		/// <summary>
		/// Determine if the given LorvinixAuthenticationWebServiceResponse has a valid authentication state.
		/// </summary>
		/// <param name="response">The LorvinixAuthenticationWebServiceResponse to check.</param>
		/// <returns>True if the authentication is valid; false if it has been lost.</returns>
		public static bool ValidateAuthentication( this LorvinixAuthenticationWebServiceResponse response )
		{
			if( response == null )
				return true;

			bool unauthorized = response.Unauthorized;
			if( !unauthorized && !StringUtility.IsNullOrEmpty( response.WwwAuthenticate ) )
			{
				// When the Unauthorized flag is unset but a WWW-Authenticate value exists, the
				// status is recovered by building an exception from the response. Here both 401
				// and 403 count as unauthorized.
				HttpStatusCode? statusCode = response.CreateException( null, null ).ResponseStatusCode;
				unauthorized = statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Forbidden;
			}

			return ValidateAuthentication( response.SetCookie, unauthorized );
		}

		#endregion

		#region Helper methods

		private static bool ValidateAuthentication( WebHeaderCollection headers, HttpStatusCode? statusCode )
		{
			var setCookie = GetAspxAuthSetCookieHeader( headers );
			// Only 401 counts on this path; a 403 alone passes unless the cookie signal is also
			// present.
			return ValidateAuthentication( setCookie, statusCode == HttpStatusCode.Unauthorized );
		}

		private static bool ValidateAuthentication( string setAspxAuthCookie, bool isResponseUnauthorizedOrWwwAuthenticate )
		{
			var reauthenticationService = UserReauthenticationServiceProvider.Service;
			if( reauthenticationService == null )
			{
				Log.Debug( "ValidateAuthentication: No reauthentication service; skipping" );
				return true;
			}

			var isSignedIn = reauthenticationService.IsSignedIn;
			// A Set-Cookie such as ".ASPXAUTH=; path=/" carries an empty auth value, meaning the
			// server cleared the sign-in cookie.
			var isLoggedOut = !String.IsNullOrWhiteSpace( setAspxAuthCookie ) && setAspxAuthCookie.Contains( ".ASPXAUTH=;" );

			// A user who is not signed in is never reauthenticated; the signals are ignored and
			// the result is true.
			if( isSignedIn && ( isLoggedOut || isResponseUnauthorizedOrWwwAuthenticate ) )
			{
				Log.Warn( "Authentication lost: {0}", isResponseUnauthorizedOrWwwAuthenticate ? "Unauthorized or WwwAuthenticate" : "ASPXAUTH cookie" );
				HandleAuthenticationLost();
				return false;
			}

			return true;
		}

		private static string GetAspxAuthSetCookieHeader( WebHeaderCollection headers )
		{
			// Null headers give an empty key list, so the method returns null.
			foreach( var key in headers.IfNotNull( x => x.AllKeys ).EmptyIfNull() )
			{
				// Only the exact key "Set-Cookie" matches. The whole header value is returned only
				// when it holds the cleared cookie; otherwise the result is null.
				if( key == "Set-Cookie" && ( headers[key] ?? "" ).Contains( ".ASPXAUTH=;" ) )
				{
					return headers[key];
				}
			}

			return null;
		}

		#endregion
	}
}

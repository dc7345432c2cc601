/*
 * Wraps the Play Games plugin in a static facade. Binding passes sign-in, silent sign-in, sign-out
 * and local player lookups to PlayGameServices. Manager lets callers install one success handler
 * and one failure handler on GPGManager's authentication events. Each setter removes the handler
 * it installed before, so assigning null clears it.
 */
using UnityEngine;
using System;

public static class GameService
{
    public static class Binding
    {
	    public static bool isPlayerAuthenticated
	    {
		    get {return PlayGameServices.isSignedIn();}
	    }

        public static void AuthenticateLocalPlayer()
        {
            PlayGameServices.authenticate();
        }

	    public static void AuthenticateLocalPlayerSilently()
	    {
		    PlayGameServices.attemptSilentAuthentication();
	    }

	    public static void Logout()
	    {
		    PlayGameServices.signOut();
	    }

	    public static string playerIdentifier
	    {
		    get {
			    GPGPlayerInfo localPlayerInfo =  PlayGameServices.getLocalPlayerInfo();
			    // With no local player info there is no identifier, so callers get null instead of
			    // a lookup on a missing object.
			    if (localPlayerInfo == null) return null;
			    return localPlayerInfo.playerId;
		    }
	    }

	    public static string playerAlias
	    {
		    get {
			    GPGPlayerInfo localPlayerInfo = PlayGameServices.getLocalPlayerInfo();
			    if (localPlayerInfo == null) return null;
			    return localPlayerInfo.name;
		    }
	    }

    }

    public static class Manager
    {
	    private static System.Action<string> GetActionWithParameter(System.Action actionWithoutParameter)
	    {
		    // The success event passes a string, but callers supply a parameterless action, so the
		    // wrapper ignores the string.
		    return (string x) => { actionWithoutParameter(); };
	    }

	    private static System.Action m_playerAuthenticated = null;
	    private static System.Action<string> m_playerAuthenticatedWithParameter;

	    public static System.Action playerAuthenticated
	    {
		    set
		    {
			    // The stored wrapper is what was subscribed, so it must be removed; a new wrapper
			    // around the same action would not match.
			    if (m_playerAuthenticated != null || m_playerAuthenticatedWithParameter != null)
				    GPGManager.authenticationSucceededEvent -= m_playerAuthenticatedWithParameter;

			    System.Action<string> newParameterAction = null;
			    if (value != null)
			    {
				    newParameterAction = GetActionWithParameter(value);
				    GPGManager.authenticationSucceededEvent += newParameterAction;
			    }

			    // Storing the new wrapper, or null, lets the next assignment unsubscribe it.
			    m_playerAuthenticatedWithParameter = newParameterAction;
		    }
	    }

	    private static System.Action<string> m_playerFailedToAuthenticate;

	    public static System.Action<string> playerFailedToAuthenticate
	    {
		    set
		    {
			    // Assigning the same handler twice unsubscribes it first, so it is never
			    // subscribed twice.
			    if (m_playerFailedToAuthenticate != null) GPGManager.authenticationFailedEvent -= m_playerFailedToAuthenticate;
			    if (value != null) GPGManager.authenticationFailedEvent += value;
			    m_playerFailedToAuthenticate = value;
		    }
	    }
    }
}

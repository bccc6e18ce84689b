namespace DaldeVia.Core.UI;

/// <summary>
/// Email comes first, so a default step is the email step.
/// </summary>
public enum EmailAuthStep
{
    Email, Code
}

public enum RootDestination
{
    Intro,
    GoogleAutoSignIn,
    EmailAuth,      // Login or Registration screen
    Dashboard       // Authenticated and ready to connect
}

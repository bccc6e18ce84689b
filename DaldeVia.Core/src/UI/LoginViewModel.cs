using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Repository;
using DaldeVia.Core.Domain.Auth;

namespace DaldeVia.Core.UI;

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

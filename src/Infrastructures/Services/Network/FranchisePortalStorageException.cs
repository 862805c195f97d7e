namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>The private file store could not take the file; the message is shown to the user.</summary>
public class FranchisePortalStorageException(string message, Exception? inner = null) : Exception(message, inner);

/*
 * String constants for the two system roles, server and client.
 */
namespace BillingApp.Services.MultiSystem;  
public static class SystemRoles  
{  
   public const string Server = "server";  
   public const string Client = "client";  
}  

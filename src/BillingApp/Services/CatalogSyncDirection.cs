/*
 * Three catalog sync directions with explicit integer values 0, 1 and 2.
 */
namespace BillingApp.Services;  
public enum CatalogSyncDirection  
{  
    LocalToServer = 0,  
    ServerToLocal = 1,  
    BiDirectional = 2  
}  

namespace HydraShared
{
    /// <summary>
    /// Checks that the scenes' service principals hold the roles they need.
    /// </summary>
    public class AzureOps
    {
        const string Issue = "Azure access: AzureResources, ResourceGraphClass, AzureOps, Key Vault and the Resource Manager stand-in";

        public AzureOps(string twoLetterIsoLanguage, string listSeparator, string host) => throw new NotImplementedException(Issue);

        public Task<List<string>> CheckAzurePermissionsAreCompleteAndAssigned() => throw new NotImplementedException(Issue);
    }
}

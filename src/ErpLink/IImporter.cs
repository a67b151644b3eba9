namespace Selletec.ErpLink.Json
{
    public interface IImporter
    {
        /// <returns>Number of the created or existing order; null if the import is skipped.</returns>
        string Import(string orderJson);
    }
}

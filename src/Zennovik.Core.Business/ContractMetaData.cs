namespace Zennovik.Core.Business;

/// <summary>A contract that the program registers: its model and the properties it copies into the entity</summary>
public class ContractMetaData
{
    public int ContractApiKey { get; set; }
    public Type ContractModel { get; set; }
    public IEnumerable<string> ContractProperties { get; set; }
}

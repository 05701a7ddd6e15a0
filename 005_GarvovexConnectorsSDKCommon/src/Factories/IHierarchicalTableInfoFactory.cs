namespace Garvovex.Connectors.SDK.Common.Factories
{
    /// <summary>
    /// Marks a command factory whose source lists hierarchical tables (HierarchicalTableInfo).
    /// </summary>
    public interface IHierarchicalTableInfoFactory
    {
    }
}

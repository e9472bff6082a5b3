/*
 * Gives stored entities a string Id, the key that IRepository uses.
 */
namespace TelreLia.Core.Storage;

public interface IHasId
{
    string Id { get; }
}

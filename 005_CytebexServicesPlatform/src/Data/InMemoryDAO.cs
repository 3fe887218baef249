namespace Cytebex.Services.Platform.Data
{
    /// <summary>
    /// A DAO whose data lives only as long as the process; nothing is written.
    /// </summary>
    public interface IInMemoryDAO
    {
    }

    /// <summary>
    /// Base of the in-memory DAOs: Data starts as a new T and a subclass may drop or replace it.
    /// </summary>
    public abstract class InMemoryDAO<T> : IInMemoryDAO where T : class, new()
    {
        protected T Data { get; set; } = new T();
    }
}

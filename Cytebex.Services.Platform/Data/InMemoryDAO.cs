namespace Cytebex.Services.Platform.Data
{
    /// <summary>
    /// A DAO whose data lives only as long as the process; nothing is written.
    /// </summary>
    public interface IInMemoryDAO
    {
    }

    /// <summary>
    /// Base of the in-memory DAOs: Data starts as a new T and a subclass may drop or replace it;
    /// once dropped, the next read starts a new T.
    /// </summary>
    public abstract class InMemoryDAO<T> : IInMemoryDAO where T : class, new()
    {
        private T data;

        protected T Data
        {
            get => data ??= new T();
            set => data = value;
        }
    }
}

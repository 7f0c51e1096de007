using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.NanoMineral.Database
{
    /// <summary>
    /// The rows of one table as entities. They are read when first asked for; <see cref="XRayDbContext.SaveChanges"/>
    /// writes every loaded entity again, changed or not, and deletes the ones removed.
    /// </summary>
    public class EntitySet<T> : IEnumerable<T>
    {
        private readonly Func<IEnumerable<T>> _read;
        private readonly Func<T, object> _key;
        private readonly List<T> _removed = new List<T>();
        private List<T> _entities;

        internal EntitySet(Func<IEnumerable<T>> read, Func<T, object> key)
        {
            _read = read;
            _key = key;
        }

        private List<T> Entities => _entities ?? (_entities = _read().ToList());

        public T Find(object key)
        {
            return Entities.FirstOrDefault(entity => Equals(_key(entity), key));
        }

        public void Add(T entity)
        {
            Entities.Add(entity);
        }

        public void Remove(T entity)
        {
            if (Entities.Remove(entity))
            {
                _removed.Add(entity);
            }
        }

        internal void SaveChanges(Action<object> delete, Action<T> write)
        {
            _removed.ForEach(entity => delete(_key(entity)));
            _removed.Clear();
            _entities?.ForEach(write);
        }

        public IEnumerator<T> GetEnumerator() => Entities.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

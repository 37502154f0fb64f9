// Stand-in for nopCommerce's Nop.Data: repositories are in-memory lists (no database).
using Nop.Core;

namespace Nop.Data
{
	public interface IRepository<TEntity> where TEntity : BaseEntity
	{
		IQueryable<TEntity> Table { get; }
		Task<TEntity> GetByIdAsync(int? id);
		Task InsertAsync(TEntity entity);
		Task UpdateAsync(TEntity entity);
		Task DeleteAsync(TEntity entity);
	}

	public class MemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
	{
		private readonly List<TEntity> _items = new();
		private int _lastId;

		// a snapshot, so callers may enumerate while others write
		public IQueryable<TEntity> Table
		{
			get { lock (_items) return _items.ToArray().AsQueryable(); }
		}

		public Task<TEntity> GetByIdAsync(int? id)
		{
			lock (_items)
				return Task.FromResult(id is > 0 ? _items.FirstOrDefault(e => e.Id == id) : null);
		}

		public Task InsertAsync(TEntity entity)
		{
			ArgumentNullException.ThrowIfNull(entity);
			lock (_items)
			{
				if (entity.Id == 0)
					entity.Id = ++_lastId;
				else if (_items.Any(e => e.Id == entity.Id))
					throw new NopException($"{typeof(TEntity).Name} #{entity.Id} already exists");
				else
					_lastId = Math.Max(_lastId, entity.Id);
				_items.Add(entity);
			}
			return Task.CompletedTask;
		}

		public Task UpdateAsync(TEntity entity)
		{
			ArgumentNullException.ThrowIfNull(entity);
			lock (_items)
			{
				var index = _items.FindIndex(e => e.Id == entity.Id);
				if (index < 0)
					throw new NopException($"{typeof(TEntity).Name} #{entity.Id} does not exist");
				_items[index] = entity;
			}
			return Task.CompletedTask;
		}

		public Task DeleteAsync(TEntity entity)
		{
			ArgumentNullException.ThrowIfNull(entity);
			lock (_items)
				_items.RemoveAll(e => e.Id == entity.Id);
			return Task.CompletedTask;
		}
	}

	public static class DataSettingsManager
	{
		/// <summary>
		/// Always true in this stub; nopCommerce's DataSettingsManager reads its stored data
		/// settings to decide.
		/// </summary>
		public static bool IsDatabaseInstalled() => true;
	}
}

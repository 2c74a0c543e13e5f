/*
 * Stores KeyValueDocStore rows in one SQLite table through an async connection, with lookup by
 * unique name or key, listing, deletion and save. The constructor blocks until the table exists,
 * so later calls can rely on it.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using SQLite;
using RalvoTo.Xwc.Core.Models.Entity;
using System.Linq;

namespace RalvoTo.Xwc.Core.Infrastructure.Content
{
	public class KeyValueDocStoreDatabase
	{
		private readonly SQLiteAsyncConnection _database;

	public KeyValueDocStoreDatabase (string dbPath)
		{
			_database = new SQLiteAsyncConnection (dbPath);
			_database.CreateTableAsync<KeyValueDocStore> ().Wait ();
		}

		public Task<int> DeleteValueAsync(KeyValueDocStore item)
		{
			return _database.DeleteAsync (item);
		}

		public Task<List<KeyValueDocStore>> FindAsync(string uniqueName)
		{
			return _database.Table<KeyValueDocStore>().Where(i => i.UniqueName == uniqueName).ToListAsync();
		}

		public Task<KeyValueDocStore> GetValueAsync (Guid key)
		{
			// FirstOrDefaultAsync yields null when no row has this key.
			return _database.Table<KeyValueDocStore>().Where(i => i.Key == key).FirstOrDefaultAsync();

		}
		public Task<List<KeyValueDocStore>> GetValuesAsync()
		{
			return _database.Table<KeyValueDocStore> ().ToListAsync ();
		}

		public Task<int> SaveValueAsync (KeyValueDocStore item)
		{
			// An Id of zero marks an item not yet stored, so it is inserted; any other Id, such as
			// 5, goes to UpdateAsync.
			if (item.Id != 0) {
				return _database.UpdateAsync (item);
			} else {
				return _database.InsertAsync (item);
			}
		}
	}
}

using System.Collections.Generic;
using RALNEVEX.DataModels.Models;
using SQLite;

namespace RALNEVEX.DataModels.ModelMethods
{
    /// <summary>
    /// One store of readings in the SQLite database. The connection is shared by every store, so
    /// each call holds its lock.
    /// </summary>
    public class ReadingMethods<T> where T : Reading, new()
    {
        protected readonly SQLiteConnection db;

        public ReadingMethods(SQLiteConnection db)
        {
            this.db = db;
            lock (db) db.CreateTable<T>();
        }

        /// <summary>Readings the server has not accepted yet, oldest first.</summary>
        public List<T> GetAllPendingUploads()
        {
            lock (db) return db.Table<T>().Where(x => !x.IsUploaded).OrderBy(x => x.Id).ToList();
        }

        /// <summary>Whether a reading with the same capture time is already stored.</summary>
        public bool HasItemWithDate(T item)
        {
            lock (db) return db.ExecuteScalar<int>("select count(*) from \"" + db.GetMapping<T>().TableName + "\" where CaptureDateTime = ?", item.CaptureDateTime) > 0;
        }

        /// <summary>Inserts a new reading, or updates one read from the store.</summary>
        public void SaveChanges(T item) => Rows.Save(db, item, item.Id);
    }

    static class Rows
    {
        /// <summary>A row with no key yet is inserted (and gets one); a stored row is updated.</summary>
        internal static void Save(SQLiteConnection db, object item, int id)
        {
            lock (db)
            {
                if (id == 0)
                    db.Insert(item);
                else
                    db.Update(item);
            }
        }
    }

    public class OmronMethods : ReadingMethods<Omron>
    {
        public OmronMethods(SQLiteConnection db) : base(db)
        {
        }
    }

    public class OneTouchMethods : ReadingMethods<OneTouch>
    {
        public OneTouchMethods(SQLiteConnection db) : base(db)
        {
        }
    }

    public class ForaPremiumV10Methods : ReadingMethods<ForaPremiumV10>
    {
        public ForaPremiumV10Methods(SQLiteConnection db) : base(db)
        {
        }
    }

    public class ReliOnPremierBLUMethods : ReadingMethods<ReliOnPremierBLU>
    {
        public ReliOnPremierBLUMethods(SQLiteConnection db) : base(db)
        {
        }
    }

    public class TrueMetrixAirMethods : ReadingMethods<TrueMetrixAir>
    {
        public TrueMetrixAirMethods(SQLiteConnection db) : base(db)
        {
        }
    }

    public class IndieHealth51_1490Methods : ReadingMethods<IndieHealth51_1490>
    {
        public IndieHealth51_1490Methods(SQLiteConnection db) : base(db)
        {
        }
    }

    public class IndieHealth51_102Methods : ReadingMethods<IndieHealth51_102>
    {
        public IndieHealth51_102Methods(SQLiteConnection db) : base(db)
        {
        }
    }

    public class IndieHealthTS42BMethods : ReadingMethods<IndieHealthTS42B>
    {
        public IndieHealthTS42BMethods(SQLiteConnection db) : base(db)
        {
        }
    }

    public class ChoiceMMedMD300CI218Methods : ReadingMethods<ChoiceMMedMD300CI218>
    {
        public ChoiceMMedMD300CI218Methods(SQLiteConnection db) : base(db)
        {
        }
    }

    public class OhCareLiteIGM_1003FMethods : ReadingMethods<OhCareLiteIGM_1003F>
    {
        public OhCareLiteIGM_1003FMethods(SQLiteConnection db) : base(db)
        {
        }
    }

    public class BLEPairedDeviceMethods
    {
        readonly SQLiteConnection db;

        public BLEPairedDeviceMethods(SQLiteConnection db)
        {
            this.db = db;
            lock (db) db.CreateTable<BLEPairedDevice>();
        }

        public List<BLEPairedDevice> GetAll()
        {
            lock (db) return db.Table<BLEPairedDevice>().ToList();
        }

        public bool HasItemWithBLEDeviceType(string bleDeviceType)
        {
            lock (db) return db.Table<BLEPairedDevice>().Where(x => x.bleDeviceType == bleDeviceType).Count() > 0;
        }

        public void SaveChanges(BLEPairedDevice item) => Rows.Save(db, item, item.Id);
    }

    public class SettingsMethods
    {
        readonly SQLiteConnection db;

        public SettingsMethods(SQLiteConnection db)
        {
            this.db = db;
            lock (db) db.CreateTable<Settings>();
        }

        /// <summary>The saved settings, or null when none were saved.</summary>
        public Settings GetSettings()
        {
            lock (db) return db.Table<Settings>().FirstOrDefault();
        }

        public void SaveChanges(Settings settings) => Rows.Save(db, settings, settings.Id);
    }
}

/*
 * Stores configuration values as text rows in the local database, one row per key, and each call
 * leases a context that is disposed when the method returns. SetByKey updates the matching row or
 * inserts a new one, then saves. The bool helpers write "true" or "false" tagged "bool" and read
 * them back through GetByKey.
 */
using ObriZa.DB;
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace ObriZa.LocalStorage
{
    class ConfigService
    {
        public static void SetByKey(string key, string dt, string value)
        {
            using var db = LocalDb.Lease();

            var entry = db.Configs?.FirstOrDefault(a => a.Key == key);

            if (entry != null)
            {
                entry.ContentDataType = dt;
                entry.Value = value;
            }
            else
            {
                entry = new ConfigLocal
                {
                    Key = key,
                    ContentDataType = dt,
                    Value = value
                };
                db.Add(entry);
            }

            db.SaveChanges();
        }

        public static ConfigLocal? GetByKey(string key)
        {
            using var db = LocalDb.Lease();
            return db.Configs?.FirstOrDefault(a => a.Key == key);
        }

        public static bool GetBoolByKey(string key, bool defaultValue = true)
        {
            var c = GetByKey(key);
            if (c == null) return defaultValue;
            // A missing key yields defaultValue, which is true unless the caller passes another
            // value. Otherwise "true" in any letter case, or "1", reads as true, and any other
            // text reads as false.
            return c.Value.ToLower() == "true" || c.Value == "1";
        }

        public static void SetBoolByKey(string key, bool value)
        {
            SetByKey(key, "bool", value ? "true" : "false");
        }
    }
}

/*
 * Stores data models in a LiteDB file, with each model type in a collection named after the type's
 * simple name. The constructor registers global BSON conversions for Version and Type. An
 * Initialize overload opens the file, and the create, read, update and delete methods then use the
 * open database. All database access and Dispose share one lock.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using JalneLia.Models;
using JalneLia.Models.Interfaces;
using JalneLia.Models.Properties;
using LiteDB;

#endregion

namespace JalneLia.DAL.LightDb {
    public class LiteDbDataAccessLayer : IUpdaterDatabase, IRemoteFile {
        /// <summary>
        /// Every CRUD call and Dispose serialize on this lock.
        /// </summary>
        private readonly object                      _lock = new object();
        private          LiteDatabase                _liteDatabase;
        private          string                      _dbFilename;
        public           string                      LocalLocation { get; set; }
        public           IRemoteServer               Server        { get; set; }
        public           string                      File          { get; set; }
        public           string                      Query         { get; set; }
        public           MultiBinaryManifest         Manifest      { get; set; }

        private string DbFilename {
            get => _dbFilename;
            // Assigning a filename opens a new LiteDatabase at once, which is how both Initialize
            // overloads open the file.
            set {
                _dbFilename = value;
                _liteDatabase = new LiteDatabase(_dbFilename);
            }
        }

        public LiteDbDataAccessLayer() {
            // This registers on the global mapper, so it affects all LiteDB mapping in the
            // process; a Version such as 1.2.3 is stored as the string "1.2.3" and parsed back.
            BsonMapper.Global.RegisterType(
                                           i_Version => i_Version.ToString(),
                                           i_Bson => new Version(i_Bson.AsString)
                                          );
            // Types are stored by assembly-qualified name; on read, a null value gives null, and
            // Type.GetType returns null for a name it cannot resolve.
            BsonMapper.Global.RegisterType(
                                           i_Type => i_Type.AssemblyQualifiedName,
                                           i_Value => i_Value != null ? Type.GetType(i_Value) : null
                                          );
        }

        /// <summary>
        /// Must be called before any CRUD method, because those methods dereference the database.
        /// </summary>
        public void Initialize(string i_File) {
            DbFilename = i_File;

            if(_liteDatabase == null) {
                throw new Exception(string.Format(Resources.LiteDbDataAccessLayer_Initialize, DbFilename));
            }
        }

        public void Initialize(IRemoteFile i_File) {
            DbFilename = i_File.LocalLocation ?? "";

            if(_liteDatabase == null) {
                throw new Exception(string.Format(Resources.LiteDbDataAccessLayer_Initialize, DbFilename));
            }
        }

        public int Create<T>(T i_Model) where T : IDataModel {
            lock(_lock) {
                // Insert returns the new id as a BsonValue, and the cast to int expects models
                // with integer ids.
                return (int) _liteDatabase.GetCollection<T>(typeof(T).Name)
                                          .Insert(i_Model);
            }
        }

        public IList<T> ReadAll<T>() where T : IDataModel {
            lock(_lock) {
                return _liteDatabase.GetCollection<T>(typeof(T).Name)
                                    .CollectionToList();
            }
        }

        public T Read<T>(int i_Id) where T : IDataModel {
            lock(_lock) {
                return _liteDatabase.GetCollection<T>(typeof(T).Name)
                                    .FindById(i_Id);
            }
        }

        public IEnumerable<T> Read<T>(Expression<Func<T, bool>> i_Predicate) where T : IDataModel {
            lock(_lock) {
                // ToList runs the query while the lock is still held, rather than returning a lazy
                // enumerable that would read the database after the lock is released.
                return _liteDatabase.GetCollection<T>(typeof(T).Name)
                                    .Find(i_Predicate).ToList();
            }
        }

        public bool Update<T>(T i_Model) where T : IDataModel {
            lock(_lock) {
                return _liteDatabase.GetCollection<T>(typeof(T).Name)
                                    .Update(i_Model);
            }
        }

        public bool Delete<T>(T i_Model) where T : IDataModel {
            lock(_lock) {
                // Only the passed model's Id is used to find the document to delete.
                return _liteDatabase.GetCollection<T>(typeof(T).Name)
                                    .Delete(i_Model.Id);
            }
        }

        public bool Delete<T>(int i_Id) where T : IDataModel {
            lock(_lock) {
                return _liteDatabase.GetCollection<T>(typeof(T).Name)
                                    .Delete(i_Id);
            }
        }

        /// <inheritdoc />
        public void Dispose() {
            // Setting the field to null makes a second Dispose do nothing, through the
            // null-conditional call.
            lock(_lock) {
                _liteDatabase?.Dispose();
                _liteDatabase = null;
            }
        }
    }
}

/*
 * Serves storage requests against two backends: a key-value document database keyed by Guid and
 * searchable by unique name, and the platform secure storage keyed by a string id. Doc-store
 * methods block on the database's async calls and return bridge response objects. The secure-store
 * load runs as an async task and replies through the invocation context. LoadSecureStoreItem is
 * the shared read path for secured items: it parses the stored text and checks biometric or PIN
 * locks before a value is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Swan.Logging;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Infrastructure.Content;
using RalvoTo.Xwc.Core.Misc;
using RalvoTo.Xwc.Core.Models.BridgeModules.ClientAuth;
using RalvoTo.Xwc.Core.Models.BridgeModules.Storage;
using RalvoTo.Xwc.Core.Models.Entity;
using RalvoTo.Xwc.Core.Models.Internals;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace RalvoTo.Xwc.Core.BridgeModules
{
    public class ModStorage
    {
        private const string LogSource = "ModStorage";
        
        /// <summary>
        /// Static and lazy, so the database file is opened on the first doc-store call and then
        /// shared by every instance. The default Lazy mode builds it once, even when first calls
        /// run concurrently.
        /// </summary>
        private static readonly Lazy<KeyValueDocStoreDatabase> Db = new Lazy<KeyValueDocStoreDatabase>(() =>
        {
            var databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "app_doc_store.db3");
            return new KeyValueDocStoreDatabase(databasePath);
        });

        /// <summary>
        /// Reads a secure-storage entry and releases it only if the request's lock matches the
        /// item's lock. Every failure returns null. An empty entry, a lock mismatch and a wrong PIN
        /// also send an error on the context; for an empty entry it is the caller's notFoundError.
        /// </summary>
        public static async Task<SecureStorageItem?> LoadSecureStoreItem(string docId, ISecureStoreAccess request, BridgeStatusCode notFoundError, InvocationContext context)
        {
            var rawItem = await SecureStorage.GetAsync(docId);
            
            if (string.IsNullOrWhiteSpace(rawItem))
            {
                context.SendError(notFoundError);
                return null;
            }

            // Text beginning with '{' is read as a JSON item that carries lock settings. Any other
            // text, or a null parse result, becomes an unlocked item whose TextValue is the raw
            // text. Malformed JSON throws out of this method.
            var document = (rawItem.StartsWith('{') ? JsonConvert.DeserializeObject<SecureStorageItem>(rawItem) : null) ??
                       new SecureStorageItem { TextValue = rawItem };

            var hasSecureLock = document.UseBiometrics == true || !string.IsNullOrWhiteSpace(document.UsePinCode);
            // an unset biometrics flag asks for the item's own biometrics lock, if it has one
            var providesLock = (request.UseBiometrics ?? document.UseBiometrics == true) || !string.IsNullOrWhiteSpace(request.UsePinCode);
            
            // Both sides must agree. An item locked with PIN 1234, read with no PIN and no
            // biometrics, gives true against false. An unlocked item read with a PIN gives false
            // against true. Both cases send AuthRequired.
            if (hasSecureLock != providesLock)
            {
                context.SendError(BridgeStatusCode.AuthRequired);
                return null;
            }
            
            // An explicit UseBiometrics of false skips the prompt. A biometric item that also has
            // a PIN then passes the check above on the supplied PIN and is opened by the PIN
            // comparison below. Otherwise the result depends only on Item2 of the biometrics call.
            if (document.UseBiometrics == true && request.UseBiometrics != false)
            {
                return (await Biometrics.UseBiometrics(new BiometricsRq(), context, true)).Item2 ? document : null;
            }
            
            if (!string.IsNullOrWhiteSpace(document.UsePinCode) && document.UsePinCode != request.UsePinCode)
            {
                context.SendError(BridgeStatusCode.PinCodeFailed);
                return null;
            }

            return document;
        }

        #region NSA
        
        /// <summary>
        /// A Guid-shaped Id returns that one entry in full. Any other Id, including a malformed
        /// one, falls through to the unique-name search, whose hits carry only key, unique name and
        /// display name.
        /// </summary>
        public IBridgeResponse NasDocStoreFind(DocStorage doc)
        {
            // Return specific entry
            if (doc.Id != null && Guid.TryParse(doc.Id, out _))
            {
                return NsaDocStoreLoad(doc);
            }
            
            // Search by unique name
            if (string.IsNullOrWhiteSpace(doc.UniqueName))
            {
                return BridgeVoidResponse.FromCode(BridgeStatusCode.RequestDataIncomplete);
            }

            var data = Db.Value.FindAsync(doc.UniqueName).Result;
            
            if (data.Count == 0)
            {
                return BridgeRawResponse.NotFound();
            }
            return new BridgeDataResponse<DocStorage[]>(data.Select(entity => new DocStorage
            {
                Id = entity.Key.ToString(),
                UniqueName = entity.UniqueName,
                DisplayName = entity.DisplayName
            }).ToArray());
        }

        /// <summary>
        /// A null or non-Guid Id gives DocumentStoreIdFormatError. The entry is fetched first
        /// because deletion takes the stored entity, and a missing key reports NotFound.
        /// </summary>
        public IBridgeResponse NsaDocStoreDelete(DocStorage doc)
        {
            if (!Guid.TryParse(doc.Id, out var id))
            {
                return BridgeVoidResponse.FromCode(BridgeStatusCode.DocumentStoreIdFormatError);
            }
            var exists = Db.Value.GetValueAsync(id).Result;
            
            if (exists == null)
            {
                return BridgeRawResponse.NotFound();
            }

            Db.Value.DeleteValueAsync(exists).Wait();

            return BridgeVoidResponse.Ack();
        }

        public IBridgeResponse NsaDocStoreLoad(DocStorage doc)
        {
            if (!Guid.TryParse(doc.Id, out var id))
            {
                return BridgeVoidResponse.FromCode(BridgeStatusCode.DocumentStoreIdFormatError);
            }
            var data = Db.Value.GetValueAsync(id).Result;
            
            if (data == null)
            {
                return BridgeRawResponse.NotFound();
            }

            return new BridgeDataResponse<DocStorage>(new DocStorage(data));
        }

        /// <summary>
        /// Like NasDocStoreFind, but each success is an array of complete documents. A single Guid
        /// hit is wrapped in a one-element array, and a NotFound from the load passes through
        /// unchanged.
        /// </summary>
        public IBridgeResponse NsaDocStoreLoadAll(DocStorage doc)
        {
            // Return unique entry
            if (doc.Id != null && Guid.TryParse(doc.Id, out _))
            {
                var uniqueEntry = NsaDocStoreLoad(doc);
                var dataEntry = uniqueEntry as BridgeDataResponse<DocStorage>;
                return dataEntry?.Data == null
                    ? uniqueEntry
                    : new BridgeDataResponse<DocStorage[]>(new[] { dataEntry.Data as DocStorage });
            }
            
            // Search by unique name
            if (string.IsNullOrWhiteSpace(doc.UniqueName))
            {
                return BridgeVoidResponse.FromCode(BridgeStatusCode.RequestDataIncomplete);
            }

            var data = Db.Value.FindAsync(doc.UniqueName).Result;
            
            if (data.Count == 0)
            {
                return BridgeRawResponse.NotFound();
            }

            return new BridgeDataResponse<DocStorage[]>(data.Select(entity => new DocStorage(entity)).ToArray());
        }

        public IBridgeResponse NsaDocStoreSave(DocStorage doc)
        {
            // A missing Id becomes the empty Guid, which means "create a new entry". This writes
            // back into the request object.
            doc.Id ??= Guid.Empty.ToString();
            
            if (!Guid.TryParse(doc.Id, out var id))
            {
                return BridgeVoidResponse.FromCode(BridgeStatusCode.DocumentStoreIdFormatError);
            }
            
            // The empty Guid skips the lookup and gets a fresh key. A non-empty Guid that is not
            // stored yet creates an entry under that key, and an existing entry is updated while
            // keeping its CreateDate.
            var data = id.Equals(Guid.Empty) ? null : Db.Value.GetValueAsync(id).Result;
            var valueStore = data ?? new KeyValueDocStore
            {
                CreateDate = DateTime.UtcNow,
                Key = Guid.Empty == id ? Guid.NewGuid() : id
            };
            doc.UpdateStored(valueStore);
            Db.Value.SaveValueAsync(valueStore).Wait();
            // The reply is built from the saved entity, so a caller that sent no Id learns the
            // generated key.
            return new BridgeDataResponse<DocStorage>(new DocStorage(valueStore));
        }

        public BridgeVoidResponse NsaSecureStoreDelete(DocStorage doc)
        {
            if (string.IsNullOrWhiteSpace(doc.Id))
            {
                return BridgeVoidResponse.FromCode(BridgeStatusCode.RequestDataIncomplete);
            }

            try
            {    
                SecureStorage.Remove(doc.Id);
                return BridgeVoidResponse.Ack();
            }
            catch (Exception e)
            {
                Logger.Warn($"secure storage failed with error: {e.Message}", LogSource);
                return BridgeVoidResponse.FromCode(BridgeStatusCode.SecureStoreUnavailable);
            }
        }

        /// <summary>
        /// Answers through the context rather than a return value. The request itself supplies the
        /// lock settings, via ISecureStoreAccess.
        /// </summary>
        [BridgeMethod(BridgeMethodType.AsyncTask)]
        public async Task NsaSecureStoreLoad(DocStorage doc, InvocationContext context)
        {
            if (string.IsNullOrWhiteSpace(doc.Id))
            {
                context.SendError(BridgeStatusCode.RequestDataIncomplete);
                return;
            }

            try
            {
                var securedItem = await LoadSecureStoreItem(doc.Id, doc, BridgeStatusCode.RequestedDataNotFound, context);
                
                // A null item gets no further reply here. Only the text value is returned, not the
                // lock settings.
                if (securedItem != null)
                {
                    context.SendOk(new DocStorage
                    {
                        Type = DocType.SecureStore,
                        Id = doc.Id,
                        Raw = securedItem.TextValue
                    });
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"secure storage failed with error: {e.Message}", LogSource);
                context.SendError(BridgeStatusCode.SecureStoreUnavailable);
            }
        }

        public BridgeVoidResponse NsaSecureStoreSave(DocStorage doc)
        {
            if (string.IsNullOrWhiteSpace(doc.Id))
            {
                return BridgeVoidResponse.FromCode(BridgeStatusCode.RequestDataIncomplete);
            }

            // Refuses a biometric-locked save before anything is written if the device reports
            // biometrics unavailable.
            if (doc.UseBiometrics == true && !Biometrics.CanUseBiometrics().Result)
            {
                return BridgeVoidResponse.FromCode(BridgeStatusCode.BiometricsFailed);
            }

            try
            {
                // Wait wraps failures in AggregateException, which the catch below still handles;
                // the logged message is then the wrapper's.
                doc.StoreSecureAsync().Wait();

                return BridgeVoidResponse.Ack();
            }
            catch (Exception e)
            {
                Logger.Warn($"secure storage failed with error: {e.Message}", LogSource);
                return BridgeVoidResponse.FromCode(BridgeStatusCode.SecureStoreUnavailable);
            }
        }

        #endregion
    }
}

/*
 * Keeps the local LiteDB store of coupons, campaigns and queued sync requests, and provides a
 * helper that adds a serialized request to the queue.
 */
using System;
using LiteDB;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;

namespace Plugin.App.Services
{
    public class StorageService : IStorageService, IDisposable
    {
        private readonly LiteDatabase _db;
        /// <summary>
        /// The connection string goes straight to LiteDatabase. The service owns the database and
        /// closes it in Dispose.
        /// </summary>
        public StorageService(string connectionString) => _db = new LiteDatabase(connectionString);

        /// <summary>
        /// Each access calls GetCollection again and returns the named collection. ObjectId auto
        /// ids apply only to documents stored without an id.
        /// </summary>
        public ILiteCollection<Coupon> Coupons => _db.GetCollection<Coupon>(
            name: "coupons",
            autoId: BsonAutoId.ObjectId);
        public ILiteCollection<MarketingCampaign> Campaigns => _db.GetCollection<MarketingCampaign>(
            name: "campaigns",
            autoId: BsonAutoId.ObjectId);
        public ILiteCollection<QueueItem> Queue => _db.GetCollection<QueueItem>(
            name: "queue",
            autoId: BsonAutoId.ObjectId);

        /// <summary>
        /// Serializes the request to a JSON payload, gives the item a new Guid and a UTC timestamp,
        /// inserts it and returns it to the caller.
        /// </summary>
        public QueueItem Enqueue<T>(T request, Guid couponId, QueueType type)
        {
            var item = new QueueItem
            {
                Id = Guid.NewGuid(),
                CouponId = couponId,
                Type = type,
                Payload = JsonConvert.SerializeObject(request),
                CreatedAt = DateTime.UtcNow,
            };
            Queue.Insert(item);
            return item;
        }

        public void Dispose() => _db.Dispose();
    }
}

/*
 * Lazily creates one shared MongoDB database handle from the MONGODB_URI environment variable, or
 * from a local default when it is unset. It also finds a single document by predicate.
 */
using MongoDB.Driver;
using System;
using System.Linq.Expressions;

public class MongoDBConnector
{
    private static MongoDBConnector m_instance;
    public static MongoDBConnector Instance => m_instance ??= new MongoDBConnector();

    public IMongoDatabase Db { get; }

    private MongoDBConnector()
    {
        MongoUrl url = new MongoUrl(Environment.GetEnvironmentVariable("MONGODB_URI") ?? "mongodb://127.0.0.1:27017/game");
        // If the URL names no database, "game" is used.
        Db = new MongoClient(url).GetDatabase(url.DatabaseName ?? "game");
    }

    public T FindDocument<T>(string collection, Expression<Func<T, bool>> predicate)
    {
        // Gives default(T), which is null for classes, when no document matches.
        return Db.GetCollection<T>(collection).Find(predicate).FirstOrDefault();
    }
}

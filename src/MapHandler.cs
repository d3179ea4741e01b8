/*
 * Loads, stores and builds the tile map in chunks kept in the "map" database collection. The
 * client reads a tileset index from a resource file and loads tileset sprites only when they are
 * first needed. The server spawns a chunk's mob spawners. The client reads the same chunk and
 * paints its packed tiles into a single 1024×1024 texture. Each tile is a uint that packs layer,
 * position, tileset and tile index, and GetTile unpacks it. Both sides load only chunk (0,0) when
 * the online scene loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mirror;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.IdGenerators;
using MongoDB.Driver;
using MongoDB.Driver.Core.Connections;
using UnityEngine;

public class MapHandler : MonoBehaviour, IHandler
{
    /// <summary>
    /// A chunk is identified by chunkX and chunkY. Save and load both filter on those two fields,
    /// and _id is left out when it is unset.
    /// </summary>
    public class MapChunk
    {

        [BsonId]
        [BsonIgnoreIfDefault]
        public ObjectId _id;
        public int chunkX;
        public int chunkY;

        public List<uint>            tiles;
        public List<SpawnerDetails> spawners;
    }

    public class SpawnerDetails
    {
        public int mobID;
        public int maxMobsSpawned;
        public int minSpawnTime;
        public int maxSpawnTime;
        public int roamRadius;
        public int posY;
        public int posX;
    }
    
    public struct Tile
    {
        public ushort tileLayer;
        public ushort tilePosX;
        public ushort tilePosY;         
        public ushort tileSet;
        public ushort tileID;
    }

    /// <summary>
    /// Maps a tileset number to its Resources path. It is filled once by InitializeSprites and read
    /// by GetSprite.
    /// </summary>
    private static Dictionary<int, string> tilesetReferences = new Dictionary<int, string>();

    [SerializeField] private Material spriteMaterial;

    [SerializeField] private GameObject spawnerPrefab;
    private static Dictionary<string, Sprite[]> loadedTilesets = new Dictionary<string, Sprite[]>();

    private static Dictionary<Vector2Int, MapChunk> loadedChunks = new Dictionary<Vector2Int, MapChunk>();

    public void SetupClient()
    {
        InitializeSprites();
    }

    public void SetupServer()
    {
    }

    void InitializeSprites()
    {
        TextAsset referenceText = Resources.Load<TextAsset>("TileSets/TileSetReference");
        Debug.Log(referenceText.text);
        // Groups[0] is the whole match, brackets included. Take an entry like "[3:Name]": it
        // splits into "[3" and "Name]". The first character and the last character are then
        // dropped, giving key 3 and the path "TileSets/Name".
        foreach (string value in Regex.Matches(referenceText.text, @"\[(.*?)\]").OfType<Match>().Select(m => m.Groups[0].Value).ToArray())
        {
            var   keyValue = value.Split(':');
            int   key      = int.Parse(keyValue[0].Substring(1));
            string path     = keyValue[1].Substring(0, keyValue[1].Length - 1);
            tilesetReferences[key] = "TileSets/" + path;
        }

        
    }


    Sprite GetSprite(int tileSet, int tileID)
    {
        // A tileset number that was never registered makes the dictionary indexer throw
        // KeyNotFoundException.
        string path = tilesetReferences[tileSet];

        // Each tileset is loaded from Resources the first time one of its sprites is requested.
        // tileID is an index into the loaded sprite array.
        if (loadedTilesets.TryGetValue(path, out Sprite[] sprites))
        {
            return loadedTilesets[path][tileID];
        }


        loadedTilesets[path] = Resources.LoadAll<Sprite>(path);
        print(tileID);
        print(path);
        return loadedTilesets[path][tileID];
    }
    
    bool SaveChunk(MapChunk chunk)
    {
        var collection = MongoDBConnector.Instance.Db.GetCollection<MapChunk>("map"); 
            
        FilterDefinitionBuilder<MapChunk> builder = Builders<MapChunk>.Filter;
        // The filter matches on the chunk's coordinates. With IsUpsert the chunk replaces any
        // stored document at those coordinates, or is inserted if there is none.
        FilterDefinition<MapChunk> filter = builder.Eq("chunkX", chunk.chunkX) & builder.Eq("chunkY", chunk.chunkY);
        

        var options = new ReplaceOptions { IsUpsert = true };
        try
        {
          collection.ReplaceOne(filter, chunk, options);
          return true;
        }
        catch (Exception e)
        {
            // Database errors are logged and returned as false instead of being thrown.
            Debug.Log(e.ToString());
            return false;
        }
    }

    public MapChunk LoadChunk(int x, int y)
    {
        var collection = MongoDBConnector.Instance.Db.GetCollection<MapChunk>("map");

        FilterDefinitionBuilder<MapChunk> builder = Builders<MapChunk>.Filter;
        FilterDefinition<MapChunk>        filter  = builder.Eq("chunkX", x) & builder.Eq("chunkY", y);


        using (var cursor = collection.Find(filter).ToCursor())
        {
            while (cursor.MoveNext())
            {
                foreach (var document in cursor.Current)
                {
                    // Returns the first matching document. If nothing matches, the loops end and
                    // null is returned.
                    return document;
                }
            }
        }

        return null;
    }
    

    void SpawnChunk(MapChunk chunk)
    {
        // Creates an empty object placed at the chunk's coordinates. The spawners are created
        // separately, and each one is registered with NetworkServer.Spawn.
        new GameObject().transform.position = new Vector2(chunk.chunkX, chunk.chunkY);
        foreach (var spawnerSave in chunk.spawners)
        {
            GameObject mobSpawner = Instantiate(spawnerPrefab);
            mobSpawner.GetComponent<MobSpawner>().LoadSpawner(spawnerSave);
            NetworkServer.Spawn(mobSpawner);
        }
    }

    void SpawnChunk(int x, int y, List<uint> tiles)
    {
        GameObject spawned = new GameObject();
        spawned.transform.position = new Vector2(x, y);
        // A texture of 1024 pixels holds 64 tiles of 16 pixels along each side. That matches the
        // 6-bit position fields, which give values 0–63.
        Texture2D spriteSheet = new Texture2D(1024, 1024, TextureFormat.RGBA32, 1, false);

        for (int i = 0; i < tiles.Count; i++)
        {
            var   tile   = GetTile(tiles[i]);
            Sprite sprite = GetSprite(tile.tileSet, tile.tileID);
            var pixels = sprite.texture.GetPixels((int) sprite.rect.x,
                (int) sprite.rect.y,
                (int) sprite.rect.width,
                (int) sprite.rect.height);
            // Positions are in tile units. For example, tile (2, 3) lands at pixel (32, 48). Each
            // sprite must be 16×16, because its pixels are copied into a 16×16 block.
            spriteSheet.SetPixels(tile.tilePosX * 16, tile.tilePosY * 16, 16, 16, pixels);
        }

        spriteSheet.filterMode = FilterMode.Point;
        spriteSheet.Apply();

        SpriteRenderer spriteRenderer = spawned.AddComponent<SpriteRenderer>();
        // At 16 pixels per unit, each tile covers one world unit, so the chunk covers 64×64 units.
        // The pivot is the bottom-left corner, and the sorting order of -1 draws the map behind
        // sprites at order 0.
        spriteRenderer.sprite = Sprite.Create(spriteSheet, new Rect(0, 0, 1024, 1024), new Vector2(0, 0), 16);
        spriteRenderer.sortingOrder = -1;
    }

    /// <summary>
    /// Bit layout: tileID bits 0-8, tileSet 9-15, posY 16-21, posX 22-27, layer 28-30. Example:
    /// posX 2, posY 3, tileSet 1, tileID 5 gives 0x00830205. Oversized fields overlap because they
    /// are combined with XOR.
    /// </summary>
    static uint GetTileSaved(ushort layer, ushort posX, ushort posY, ushort tileSet, ushort tileID)
    {
        return ((uint) tileID)            ^
               ((uint) tileSet) << 9     ^
               ((uint) posY) << 16          ^
               ((uint) posX) << 22         ^
               ((uint) layer << 28);
    }

    /// <summary>
    /// Reverses GetTileSaved. Each field is masked, then shifted down. For example, 0x00830205
    /// gives layer 0, posX 2, posY 3, tileSet 1 and tileID 5.
    /// </summary>
    private static Tile GetTile(uint tile)
    {
        return new Tile
        {
            tileLayer = (ushort) ((tile & 0b01110000_00000000_00000000_00000000) >> 28),
            tilePosX = (ushort) ((tile   & 0b00001111_11000000_00000000_00000000) >> 22),
            tilePosY = (ushort)(((tile   & 0b00000000_00111111_00000000_00000000)) >> 16),
            tileSet = (ushort)(((tile    & 0b00000000_00000000_11111110_00000000)) >> 9),
            tileID = (ushort)((tile      & 0b00000000_00000000_00000001_11111111))
        };
    }

    /// <summary>
    /// Writes bit i to character 31 - i, so the most significant bit comes first. For example, 5
    /// becomes 29 zeros followed by "101".
    /// </summary>
    static string GetIntBinaryString(uint n)
    {
        char[] b = new char[32];
        int    pos = 31;
        int    i = 0;

        for (i = 0; i < 32; i++)
        {
            if ((n &(1 << i)) != 0)
            {
                b[pos] = '1';
            }
            else
            {
                b[pos] = '0';
            }

            pos--;
        }
        return new string(b);
    }

    public void StartServer()
    {
    }

    public void StartClient()
    {
    }

    public void OnlineSceneLoadedServer()
    {
        // Only chunk (0,0) is loaded; if it is missing, nothing is spawned.
        MapChunk refChunk = LoadChunk(0, 0);
        if (refChunk != null)
            SpawnChunk(refChunk);
    }

    public void OnlineSceneLoadedClient()
    {
        // The client reads chunk (0,0) from the database itself and only draws its tiles. The
        // spawners are left to the server.
        MapChunk refChunk = LoadChunk(0, 0);
        if (refChunk != null)
            SpawnChunk(refChunk.chunkX, refChunk.chunkY, refChunk.tiles);
    }
}

using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System.Collections.Generic;

namespace SwiftAuth.Schemas
{
    // Kept as conn.authenticationData once a login is accepted.
    public class AuthInfo
    {
        public int characterID;
        public string playerIdentifer;
    }

    // An "accounts" document.
    [BsonIgnoreExtraElements]
    public class AccountInformation
    {
        [BsonId]
        [BsonIgnoreIfDefault]
        public ObjectId _id;
        public string username;
        public byte[] salt, hash;
        public string identifier;
        public int characterID;
    }

    public class SavedItemSlot
    {
        public int type, baseItemID, amount;
    }

    // A "characters" document, with a new character's stats as defaults.
    [BsonIgnoreExtraElements]
    public class CharacterInformation
    {
        [BsonId]
        [BsonIgnoreIfDefault]
        public ObjectId _id;
        public int characterID;
        public string identifier;
        public string characterName;

        // Named as PlayerStats' fields: copied by name.
        public int currentLevel = 1, currentXp, currentHp = 100, maxHp = 100, currentMp = 50, maxMp = 50;
        public int strength = 5, dexterity = 5, agility = 5, constitution = 5, wisdom = 5, intelligence = 5;

        public int coins;
        public float posX, posY;

        public List<SavedItemSlot> inventory = new List<SavedItemSlot>();
        public List<SavedItemSlot> equipment = new List<SavedItemSlot>();
    }
}

namespace WhisperOfTheWorld.Content
{
    /// <summary>What the running game holds: prefab names, boss keys and their localization tokens.</summary>
    public interface IGameCatalog
    {
        /// <summary>False until the game's prefabs are registered.</summary>
        bool IsReady { get; }
        bool IsItem(string prefabName);
        bool IsCreature(string prefabName);
        bool IsPiece(string prefabName);
        /// <summary>Whether killing some boss sets this global key.</summary>
        bool IsBossKey(string globalKey);
        string GetItemToken(string prefabName);
        string GetCreatureToken(string prefabName);
        string GetPieceToken(string prefabName);
    }
}

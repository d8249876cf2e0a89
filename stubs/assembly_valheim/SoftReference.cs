// Stand-in for the game's soft asset references (SoftReferenceableAssets.SoftReference<T>); it has only the lowercase name that the game has now.
namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public string name { get; set; }
    }
}

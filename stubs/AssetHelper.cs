// Stand-in for the asset helper (Silksong.AssetHelper): a managed asset that "loads" from the game's scene
// a frame after it is asked for. There are no game assets here, so the loaded asset is a blank object of
// the asset's name carrying the component a confetti burst has, a ParticleSystem.
using System.Collections;
using UnityEngine;

namespace Silksong.AssetHelper.ManagedAssets
{
    public class ManagedAsset<T> where T : Object
    {
        private readonly string _path;
        private GameObject _asset;

        private ManagedAsset(string path) => _path = path;

        public static ManagedAsset<T> FromSceneAsset(string sceneName, string objectPath) => new(objectPath);

        public IEnumerator Load()
        {
            if (_asset) yield break;
            yield return null;
            _asset = new GameObject(_path.Substring(_path.LastIndexOf('/') + 1));
            _asset.SetActive(false);
            Object.DontDestroyOnLoad(_asset);
            _asset.AddComponent<ParticleSystem>();
        }

        public T InstantiateAsset()
        {
            var copy = Object.Instantiate(_asset);
            copy.SetActive(true);
            return copy as T;
        }
    }
}

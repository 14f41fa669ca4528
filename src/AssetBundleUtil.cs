/*
 * Loads an asset by path from an AssetBundle file in the streaming assets Android folder. Each
 * bundle key is opened once and then reused from a static cache.
 */
using UnityEngine;
using System.Collections.Generic;


////////////////////////////////////////////
/// ゲーム - AssetBundleユーティリティー
/// Date 2020/08/04
/// LastUpdate 2020/08!07
///////////////////////////////////////////
public class AssetBundleUtil {

    static Dictionary<string, AssetBundle> _asset;

    public static Object LoadAsset(string key, string path)
    {
        Debug.Log(key);
        Debug.Log(path);

        AssetBundle assetBundle = getAssetBundle(key);
        return assetBundle.LoadAsset(path);
    }

    static AssetBundle getAssetBundle(string key)
    {
        if (_asset == null)
        {
            _asset = new Dictionary<string, AssetBundle>();
        }

        if (!_asset.ContainsKey(key))
        {
            // bundle読込
            string platform = "/Android/";

            // Whatever LoadFromFile returns is cached, so later calls with this key never read
            // from disk again.
            _asset[key] = AssetBundle.LoadFromFile(Application.streamingAssetsPath + platform + key);
        }
        return _asset[key];
    }
}

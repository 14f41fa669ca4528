/*
 * Signs into Firebase Auth with a fixed account, then reads and writes Firebase Storage objects
 * for a game: the game JSON at gameId/game.json and images at gameId/prodimages/name. Every method
 * builds a reference from the storage field, starts an async Storage task and reports back through
 * its callback on the main thread. Failures and cancellations reach the callback as false or null
 * rather than as exceptions, so callers must check the value they receive.
 */
using UnityEngine;
using UnityEngine.UI;
using Firebase;
using Firebase.Auth;
using Firebase.Storage;
using Firebase.Extensions;

public class FirebaseUtil
{ 
    /// <summary>
    /// Holds FirebaseStorage.DefaultInstance once signed in; each Storage method takes its
    /// RootReference from here.
    /// </summary>
    FirebaseStorage storage;
    /// <summary>
    /// act runs only after sign-in succeeds, with storage already set. On cancel or fault it is
    /// never called and storage stays null, so the other methods should only be used from act
    /// onward. act and every callback here run on Unity's main thread (ContinueWithOnMainThread),
    /// so they may touch textures and the UI.
    /// </summary>
    public FirebaseUtil(System.Action<FirebaseUtil> act)
    {
        var auth = FirebaseAuth.DefaultInstance;
        // On cancel or fault only a log line is written, so a caller waiting for act gets no
        // signal at all.
        auth.SignInWithEmailAndPasswordAsync("app-user@mail.example", "YOUR_PASSWORD").ContinueWithOnMainThread(
            task => {
                if (task.IsCanceled)
                {
                    Debug.Log("Canceled");
                }
                else if (task.IsFaulted)
                {
                    Debug.Log("Faulted");
                }
                else
                {
                    storage = FirebaseStorage.DefaultInstance;
                    act(this);
                }
            });
    }

    /// <summary>
    /// ゲームをアップロード
    /// </summary>
    /// <param name="gameId"></param>
    /// <param name="json"></param>
    /// <param name="callback"></param>
    public void UploadGame(string gameId, string json, System.Action<bool> callback)
    {
        // Putting to the same path replaces any earlier game.json for this id; the JSON string is
        // sent as UTF-8 bytes.
        StorageReference reference = storage.RootReference.Child(gameId +  "/game.json");

        reference.PutBytesAsync(System.Text.Encoding.UTF8.GetBytes(json)).ContinueWithOnMainThread((task) => {
            if (task.IsFaulted || task.IsCanceled)
            {
                // The IsCanceled check guards the log, since a canceled task has a null Exception.
                Debug.Log(task.IsCanceled ? "Canceled" : task.Exception.ToString());
                callback(false);
            }
            else
            {
                StorageMetadata metadata = task.Result;
                callback(true);
            }

        });
    }

    /// <summary>
    ///　ゲームをダウンロード
    /// </summary>
    /// <param name="gameId"></param>
    /// <param name="callback"></param>
    public void DownloadGame(string gameId, System.Action<RootDto> callback)
    {
        StorageReference reference = storage.RootReference.Child(gameId + "/game.json");

        Debug.Log(gameId + "/game.json");

        // Download is limited to 10 * 1024 * 1024 = 10,485,760 bytes; a larger object makes the
        // task fail and the callback receives null.
        reference.GetBytesAsync(10 * 1024 * 1024).ContinueWithOnMainThread((task) => {
            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.Log("error");
                callback(null);
            }
            else
            {
                string str = System.Text.Encoding.UTF8.GetString(task.Result);
                // JsonUtility maps the text onto RootDto's serializable fields; fields absent from
                // the JSON keep their default values.
                RootDto data = JsonUtility.FromJson<RootDto>(str);
                callback(data);
            }

        });
    }


    public void DownloadGameUrl(string gameId, System.Action<string> callback)
    {
        StorageReference reference = storage.RootReference.Child(gameId + "/game.json");

        // Yields the object's download URL as a string instead of its contents, or null if the
        // object does not exist or the request fails.
        reference.GetDownloadUrlAsync().ContinueWithOnMainThread((task) => {
            if (task.IsFaulted || task.IsCanceled)
            {
                
                callback(null);
            }
            else
            {
                callback(task.Result.ToString());
            }
        });
    }

    /// <summary>
    /// 画像をアップロード
    /// </summary>
    /// <param name="gameId"></param>
    /// <param name="name"></param>
    /// <param name="image"></param>
    /// <param name="callback"></param>
    public void UploadImage(string gameId, string name, byte[] image, System.Action<bool> callback)
    {
        // Images sit under prodimages beside game.json, so name must match what DownloadImage and
        // DownloadImageUrl are later given.
        StorageReference reference = storage.RootReference.Child(gameId + "/prodimages/" + name);

        reference.PutBytesAsync(image).ContinueWithOnMainThread((task) => {
            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.Log(task.IsCanceled ? "Canceled" : task.Exception.ToString());
                callback(false);
            }
            else
            {
                // Metadata contains file metadata such as size, content-type, and download URL.
                StorageMetadata metadata = task.Result;
                callback(true);
            }

        });
    }


    public void DownloadImageUrl(string gameId, string imageName, System.Action<string> callback)
    {
        StorageReference reference = storage.RootReference.Child(gameId + "/prodimages/" + imageName);

        reference.GetDownloadUrlAsync().ContinueWithOnMainThread((task) => {
            if (task.IsFaulted || task.IsCanceled)
            {
                callback(null);
            }
            else
            {
                callback(task.Result.ToString());
            }
        });
    }


    /// <summary>
    /// 画像をダウンロード
    /// </summary>
    /// <param name="gameId"></param>
    /// <param name="imageName"></param>
    /// <param name="callback"></param>
    public void DownloadImage(string gameId, string imageName, System.Action<Texture2D> callback)
    {
        StorageReference reference = storage.RootReference.Child(gameId + "/prodimages/" + imageName);

        // Same 10,485,760-byte cap as DownloadGame; anything larger ends in a null texture.
        reference.GetBytesAsync(10 * 1024 * 1024).ContinueWithOnMainThread((task) => {
            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.Log("error");
                callback(null);
            }
            else
            {
                // The 1x1 size is only a starting point; LoadImage resizes the texture to the
                // decoded PNG or JPG dimensions.
                Texture2D tex = new Texture2D(1, 1);
                tex.LoadImage(task.Result);
                Debug.Log(task.Result.Length);
                callback(tex);
            }

        });
    }
}

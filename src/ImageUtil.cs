/*
 * Static helpers for image files kept under persistentDataPath + "/prodimages/". Relative paths
 * are joined onto that root; only the AbsPath variants take the path as given. Writing encodes a
 * texture to JPG after creating any missing folders. Reading loads the bytes into a new Texture2D,
 * and Rotate builds a turned copy from pixel data. No state is shared, and every call builds its
 * full path again.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;


public class ImageUtil
{
	public static bool ExistsFile(
		string path
	)
	{
		string filePath = Application.persistentDataPath + "/prodimages/" + path;
		return System.IO.File.Exists (filePath);
	}


	public static void WriteFile(
		string path,
		Texture2D img
	)
	{
		string dataDir = Application.persistentDataPath + "/prodimages/" + System.IO.Path.GetDirectoryName (path);

		//ディレクトリが存在しないなら作る
		if (!System.IO.Directory.Exists (dataDir)) {
			string dirPath = System.IO.Path.GetDirectoryName (path);
			// Each segment is appended to persistentDataPath + "/prodimages" as "/" + p.
			var sb = Application.persistentDataPath + "/prodimages";
			// Example: path "a/b/c.jpg" gives dirPath "a/b", so the loop creates …/prodimages/a
			// and then …/prodimages/a/b, each only if it is missing.
			string[] paths = dirPath.Split ('/');
			foreach(var p in paths){
				sb = sb + "/" + p;
				if (!System.IO.Directory.Exists (sb)) {
					System.IO.Directory.CreateDirectory (sb);
				}
			}
		}

		//jpgに変換
		var bytes = img.EncodeToJPG ();

		//書き込み
		string filePath = Application.persistentDataPath + "/prodimages/" + path;
		
		// Overwrites any file already at this path.
		System.IO.File.WriteAllBytes(filePath, bytes);

	}

	public static Texture2D ReadFile(
		string path
	)
	{
		string filePath = Application.persistentDataPath + "/prodimages/" + path;

		// FileMode.Open throws when the file is absent, so a caller that must tolerate a miss
		// checks ExistsFile first.
		FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
		BinaryReader bin = new BinaryReader(stream);
		byte[] bytes = bin.ReadBytes((int)bin.BaseStream.Length);
		bin.Close();


		// The 1x1 size is only a placeholder; LoadImage resizes the texture to the decoded image's
		// dimensions.
		var img = new Texture2D(1, 1);
		img.LoadImage(bytes);

		return img;
	}

	public static Texture2D ReadFileAbsPath(
		string path
	)
	{
		FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
		BinaryReader bin = new BinaryReader(stream);
		byte[] bytes = bin.ReadBytes((int)bin.BaseStream.Length);
		bin.Close();


		var img = new Texture2D(1, 1);
		img.LoadImage(bytes);

		return img;
	}

	public static byte[] ReadBytes(
		string path
	)
	{
		string filePath = Application.persistentDataPath + "/prodimages/" + path;

		FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
		BinaryReader bin = new BinaryReader(stream);
		byte[] bytes = bin.ReadBytes((int)bin.BaseStream.Length);
		bin.Close();
		
		return bytes;
	}

	public static Texture2D Rotate(Texture2D org)
    {
        var newWidth = org.height;
        var newHeight = org.width;
 
        Texture2D rotTexture = new Texture2D(newWidth, newHeight);
 
        Color32[] orgPix = org.GetPixels32();
        Color32[] rotPix = new Color32[newWidth * newHeight];
 
        for (int i = 0; i < newWidth; ++i)
        {
            for (int j = 0; j < newHeight; ++j)
            {
                // Source pixel (x=j, y=i) lands at (x=i, y=W-1-j), which is a clockwise quarter
                // turn with Unity's rows counted bottom-up; in a 2x1 image the left pixel ends up
                // on the top row.
                rotPix[i + (newHeight - 1 - j) * newWidth] = orgPix[j + i * org.width];
            }
        }
 
        rotTexture.SetPixels32(rotPix);
        return rotTexture;
    }

	public static void DeleteFile(
		string path
	)
	{
		string filePath = Application.persistentDataPath + "/prodimages/" + path;
		// A missing file is ignored rather than raising an error.
		if(System.IO.File.Exists(filePath)){
			System.IO.File.Delete(filePath);
		}
	}

	public static void DeleteFileAbsPath(
		string path
	)
	{
		if(System.IO.File.Exists(path)){
			System.IO.File.Delete(path);
		}
	}

	public static void DeleteDir(
		string path
	)
	{
		string filePath = Application.persistentDataPath + "/prodimages/" + path;
		if(System.IO.Directory.Exists(filePath)){
			// Recursive, so it removes the folder together with all of its files and subfolders.
			System.IO.Directory.Delete(filePath, true);
		}
	}

	public static void RenameFile(
		string path,
		string renamedPath
	)
	{
		string filePath = Application.persistentDataPath + "/prodimages/" + path;
		string renamedFilePath = Application.persistentDataPath + "/prodimages/" + renamedPath;
		// File.Move throws if the source is missing or the target already exists, and the target's
		// folder must already exist.
		System.IO.File.Move(filePath, renamedFilePath);
	}
}

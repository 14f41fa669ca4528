/*
 * Keeps the creator name, creator id and base URL as PlayerPrefs strings under fixed keys. Unset
 * name and id read back as empty strings, and an unset base URL reads back as a default host.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PersistentUtil
{
  public static void SetCreatorName(String value)
  {
      // PlayerPrefs is written to disk on PlayerPrefs.Save or on quit, not at once.
      PlayerPrefs.SetString("creatorNameProd", value);
  }

  public static string GetCreatorName()
  {
    return PlayerPrefs.GetString("creatorNameProd", String.Empty);
  }

  public static void SetCreatorId(String value)
  {
      PlayerPrefs.SetString("creatorIdProd", value);
  }

  public static string GetCreatorId()
  {
    return PlayerPrefs.GetString("creatorIdProd", String.Empty);
  }

  public static void SetBaseUrl(String value)
  {
    PlayerPrefs.SetString("baseUrlProd", value);
  }
  
  public static string GetBaseUrl()
  {
    return PlayerPrefs.GetString("baseUrlProd", "https://app-host.example/");
  }
}

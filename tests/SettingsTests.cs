using Xunit;

public class SettingsTests
{
    /// <summary>
    /// Row 0 of the settings list opens the name dialog; the helper types a name, confirms it and
    /// returns the screen after the confirm.
    /// </summary>
    static string Name(Session s) => s.Run("tap ScrollViewContent/0", "set UserNameDialog/InputField 太郎", "UserNameDialog.OnClickOk");

    [Fact]
    public void J35_CreatorName_SavedAndRegistered()
    {
        using var server = new Server();
        using var s = new Session(server.Url);
        Assert.Contains("UserNameDialog", s.Run("OnClickSettingsButton", "tap ScrollViewContent/0"));
        Assert.DoesNotContain("UserNameDialog", Name(s));
        Assert.Equal("太郎", PersistentUtil.GetCreatorName());
        var id = PersistentUtil.GetCreatorId();
        // A successful first save stores an id of 32 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{32}$", id);
        // A second save sends the known id: the server answers 200 and the id stays.
        Name(s);
        Assert.Equal(id, PersistentUtil.GetCreatorId());
        Assert.DoesNotContain("OkDialog", s.Screen);
    }

    [Fact]
    public void J35_CreatorName_FailedConnection_ShowsErrorDialog()
    {
        // Port 1 on loopback has no listener, so the connection fails.
        using var s = new Session("http://127.0.0.1:1/");
        s.Run("OnClickSettingsButton");
        Name(s);
        Assert.Contains("OkDialog\n      0 MessageText \"アップロードに失敗しました。", s.Screen.Replace("\r", ""));
        Assert.DoesNotContain("UploadDialog", s.Screen);
        // The failed upload stores no creator id.
        Assert.Equal("", PersistentUtil.GetCreatorId());
        Assert.DoesNotContain("OkDialog", s.Run("OkDialog.OnClickOk"));
        // An HTTP error status from the server is a failure too.
        using var server = new Server();
        // The extra path segment sends the requests to paths that the running server answers with
        // an error status.
        using var e = new Session(server.Url + "x/");
        e.Run("OnClickSettingsButton");
        Assert.Contains("MessageText \"アップロードに失敗しました。", Name(e));
    }

    [Fact]
    public void J36_LicenseAndInfo_Open()
    {
        using var s = new Session();
        s.Run("OnClickSettingsButton", "tap ScrollViewContent/1", "tap ScrollViewContent/3");
        Assert.Contains("[Scenes/Settings]", s.Screen);
        // Each tap loads a scene, so the two newest scene headers end the output in tap order.
        Assert.EndsWith("[Scenes/License]\n[Scenes/Info]\n", s.Screen.Replace("\r", ""));
    }

    [Fact]
    public void J37_SupportMenu_MailPostCancel()
    {
        using var s = new Session();
        Assert.Contains("MenuDialog", s.Run("OnClickSettingsButton", "tap ScrollViewContent/2"));
        Assert.Contains("open url: mailto:support@escape-maker.example?subject=%E3%80%90", s.Run("OnClickMenuMail"));
        Assert.Contains("open url: https://twitter.com/intent/tweet?text=(", s.Run("OnClickMenuTwitter"));
        Assert.DoesNotContain("MenuDialog", s.Run("OnClickMenuCancel"));
        Assert.DoesNotContain("[Scenes/Settings]", s.Run("OnClickBackButton"));
    }
}

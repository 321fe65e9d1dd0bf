namespace lornenix.Services;

/// <summary>
/// Where the Elvito Web access token is kept between runs. Load returns null when there is no session.
/// </summary>
public interface ICloudTokenStore
{
    string? Load();
    void Save(string token);
    void Delete();
}

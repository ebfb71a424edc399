using UnityEngine;

/// <summary>
/// Tells the user that a seen marker's content is not on the device yet and needs a download.
/// </summary>
public class MarkerUpdater : MonoBehaviour
{
    public GameObject downloadInformation;

    public void showDownloadInformation()
    {
        downloadInformation.SetActive(true);
    }

    public void hideDownloadInformation()
    {
        downloadInformation.SetActive(false);
    }
}

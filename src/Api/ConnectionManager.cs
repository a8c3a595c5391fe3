/*
 * Tracks whether the API is reachable through one lazily created shared instance, and reports
 * changes through PropertyChanged and IsOnlineChanged. Each check sets IsOnline from
 * ApiClient.CheckApiConnection, and a false result starts a polling timer that checks at once and
 * then every connectionCheckIntervalInSeconds seconds. The timer field is shared state: while it
 * is set, further lost-connection calls start no second timer.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace ObriZa.Api;
public class ConnectionManager : INotifyPropertyChanged
{
    private static ConnectionManager instance;
    private Timer checkApiTimer;
    private int connectionCheckIntervalInSeconds = 20;
    /// <summary>
    /// Starts true, so the first failed check counts as a change and raises both events.
    /// </summary>
    private bool isOnline = true;
    public bool IsOnline
    {
        get => isOnline;
        private set
        {
            // Both events fire only when the value actually changes, so a repeated result raises
            // nothing.
            if (isOnline != value)
            {
                isOnline = value;
                // Isonline has changed
                OnPropertyChanged(nameof(IsOnline));
                OnIsOnlineChanged(EventArgs.Empty);
            }
        }
    }

    protected void OnPropertyChanged(string propertyName)
    {
        OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
    }

    protected void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        PropertyChangedEventHandler handler = PropertyChanged;
        handler?.Invoke(this, e);
    }

    protected void OnIsOnlineChanged(EventArgs e)
    {
        EventHandler handler = IsOnlineChanged;
        handler?.Invoke(this, e);
    }
    public event EventHandler IsOnlineChanged;
    public event PropertyChangedEventHandler PropertyChanged;

    public static ConnectionManager Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new ConnectionManager();
            }
            return instance;
        }
    }

    public async Task CheckApiConnectionAsync()
    {
        IsOnline = await ApiClient.CheckApiConnection();
        if (!IsOnline)
        {
            HandleConnectionLost();
        }
    }


    public void HandleConnectionLost()
    {
        StartApiCheckTimer();
    }


    private void StartApiCheckTimer()
    {
        if (checkApiTimer != null)
        {
            return;
        }

        StopApiCheckTimer();

        checkApiTimer = new Timer(async state =>
        {
            await CheckApiConnectionAsync();

            // The check in this tick calls HandleConnectionLost again when offline, but that
            // returns early because the field is still set, so polling continues until a check
            // succeeds.
            if (IsOnline)
            {
                StopApiCheckTimer();
            }
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(connectionCheckIntervalInSeconds));
    }

    private void StopApiCheckTimer()
    {
        checkApiTimer?.Dispose();
        checkApiTimer = null;
    }
}

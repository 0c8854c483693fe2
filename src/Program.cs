/*
 * Starts the app as a single instance per session. A later launch hands its work to the running
 * instance through two named auto-reset events and a shared 16 KB memory-mapped block, then exits.
 * The first instance sets network defaults, loads the theme dictionary and creates Main.
 * Thread-pool waits forward each signal to the WPF dispatcher. GroupView and ItemView are binding
 * models whose derived properties map their state to brushes, widths and visibility.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace TalvaVio {
internal static class Program {
  public const string MutexName = "Local\\TalvaVio";

  [STAThread]
  static void Main(string[] args) {
    var tray = args.Contains("--tray");
    var start = args.FirstOrDefault(
      a => a.StartsWith("telveza:", StringComparison.OrdinalIgnoreCase));
    var restart = Array.IndexOf(args, "--updated");
    int pid;
    // With --updated followed by a process id, this waits up to 60 seconds for that process to
    // exit before taking the mutex. GetProcessById throws ArgumentException when the process is
    // already gone, and catching it lets startup continue.
    if (restart >= 0 && restart + 1 < args.Length
        && Int32.TryParse(args[restart + 1], out pid)) {
      try {
        using (var old = Process.GetProcessById(pid))
          old.WaitForExit(60000);
      } catch (ArgumentException) { }
    }
    bool first;
    // first is true only when this call created the mutex, which makes this the owning instance.
    using (var single = new Mutex(true, MutexName, out first))
    using (var appeared = new EventWaitHandle(false,
      EventResetMode.AutoReset, "Local\\TalvaVio.show"))
    using (var received = new EventWaitHandle(false,
      EventResetMode.AutoReset, "Local\\TalvaVio.add"))
    using (var box = MemoryMappedFile.CreateOrOpen("Local\\TalvaVio.link", 16384)) {
      // A second instance with a telveza: link writes it to the shared block and signals the add
      // event. Without a link and without --tray, it signals the show event. With --tray alone, it
      // sends nothing. In all three cases it exits without building any UI.
      if (!first) {
        if (start != null) { DeepLink.Put(box, start); received.Set(); }
        else if (!tray) appeared.Set();
        return;
      }
      // OR-ing keeps the protocols already enabled while adding TLS 1.2.
      System.Net.ServicePointManager.SecurityProtocol
        |= System.Net.SecurityProtocolType.Tls12;
      System.Net.ServicePointManager.DefaultConnectionLimit = 16;
      // Closing the window does not end the process, so the app keeps running in tray mode.
      // Shutdown must be called explicitly.
      var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
      using (var stream = typeof(Program).Assembly.GetManifestResourceStream("theme.xaml"))
        app.Resources = (ResourceDictionary) XamlReader.Load(stream);
      var main = new Main(app) { StartLink = start,
        StartConnect = args.Contains("--connect") };
      // The wait repeats with no timeout, so every Set on the auto-reset event triggers one
      // callback. The callback runs on a pool thread, so it marshals onto the UI dispatcher.
      ThreadPool.RegisterWaitForSingleObject(received, delegate {
        app.Dispatcher.BeginInvoke(new Action(() => main.OpenLink(DeepLink.Take(box)))); },
        null, Timeout.Infinite, false);
      ThreadPool.RegisterWaitForSingleObject(appeared, delegate {
        app.Dispatcher.BeginInvoke(new Action(main.ShowWindow)); },
        null, Timeout.Infinite, false);
      // A --tray start stays hidden until the show event arrives.
      if (!tray) main.ShowWindow();
      app.Run();
    }
  }
}

public class GroupView : System.ComponentModel.INotifyPropertyChanged {
  bool on;

  public string Active { get; set; }

  public bool On {
    get { return on; }
    set {
      on = value;
      // Only Mark depends on the on field, so it is the only notification raised. The other
      // setters in this class raise nothing.
      if (PropertyChanged != null) PropertyChanged(this,
        new System.ComponentModel.PropertyChangedEventArgs("Mark"));
    }
  }

  public System.Windows.Media.Brush Mark {
    get {
      // Resource key choice: an empty Active gives "Line". A non-empty Active gives "Green" when
      // On is set and "Blue" when it is not.
      return (System.Windows.Media.Brush) Application.Current.FindResource(
        String.IsNullOrEmpty(Active) ? "Line" : on ? "Green" : "Blue");
    }
  }

  public System.Windows.Thickness Edge {
    get {
      return String.IsNullOrEmpty(Active)
        ? new System.Windows.Thickness(0, 0, 0, 1)
        : new System.Windows.Thickness(1.5);
    }
  }

  public System.Windows.Visibility ActiveShown { get { return Shown(Active); } }

  public string ActiveText { get { return "● " + Active; } }

  public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
  public string Origin { get; set; }
  public string Title { get; set; }
  public string Line { get; set; }
  public string Traffic { get; set; }
  public string Announce { get; set; }
  public string Support { get; set; }
  public double Share { get; set; }
  public bool Collapsed { get; set; }
  public int Count { get; set; }

  public System.Windows.Visibility CollapsedShown {
    get {
      return Collapsed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }
  }

  public System.Windows.Visibility ExpandedShown {
    get {
      return Collapsed ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }
  }

  public System.Windows.CornerRadius Corners {
    get {
      return Collapsed
        ? new System.Windows.CornerRadius(14)
        : new System.Windows.CornerRadius(14, 14, 0, 0);
    }
  }

  /// <summary>
  /// Share splits the row into two star columns. For example, Share 0.25 gives 0.25* used and 0.75*
  /// free.
  /// </summary>
  public System.Windows.GridLength UsedWidth {
    get { return new System.Windows.GridLength(Share, System.Windows.GridUnitType.Star); }
  }

  public System.Windows.GridLength FreeWidth {
    get { return new System.Windows.GridLength(1 - Share, System.Windows.GridUnitType.Star); }
  }

  public System.Windows.Media.Brush BarColor {
    get {
      // Any Share above 0.9 switches the bar from blue to orange.
      return (System.Windows.Media.Brush) Application.Current.FindResource(
        Share > 0.9 ? "Orange" : "Blue");
    }
  }

  public System.Windows.Visibility LineShown { get { return Shown(Line); } }
  public System.Windows.Visibility TrafficShown { get { return Shown(Traffic); } }
  public System.Windows.Visibility AnnounceShown { get { return Shown(Announce); } }
  public System.Windows.Visibility SupportShown { get { return Shown(Support); } }
  public System.Windows.Visibility RefreshShown { get { return Shown(Origin); } }

  static System.Windows.Visibility Shown(string value) {
    return String.IsNullOrEmpty(value)
      ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
  }
}

public class ItemView : System.ComponentModel.INotifyPropertyChanged {
  /// <summary>
  /// ping starts as an empty string, so PingColor resolves to "Text2" before any value is set.
  /// </summary>
  string ping = "";

  public GroupView Group { get; set; }

  public Server Server;
  public string Title { get; set; }
  public System.Windows.Media.Brush Flag { get; set; }
  public string Letters { get; set; }

  public string Ping {
    get { return ping; }
    set {
      ping = value;
      // PingColor is derived from the ping text, so the setter announces both properties.
      if (PropertyChanged != null) {
        PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Ping"));
        PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("PingColor"));
      }
    }
  }

  public System.Windows.Media.Brush PingColor {
    get {
      return (System.Windows.Media.Brush) Application.Current.FindResource(
        ping.EndsWith("мс") ? "Green" : "Text2");
    }
  }

  public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
  public bool IsLast { get; set; }
}

}

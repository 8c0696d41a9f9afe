/*
 * Builds the window that drives one MercuryUSB: a flowing row of buttons and number boxes on top,
 * a read-only console filling the middle and a progress bar at the bottom. Each button calls one
 * MercuryUSB method with the boxes' current values, so every job starts on a click. Results come
 * back only through PropertyChanged. The handler takes the console text on the raising thread and
 * hands it, with the property name, to ShowProperty on the window's thread. ShowProperty reads the
 * other values there and updates the console, the progress bar, the connection label or the data
 * box.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

/* The programmer's window: a button for each job of MercuryUSB, its console and progress */
public class MainForm : Form
{
    /// <summary>
    /// One MercuryUSB per window; every button and the PropertyChanged handler share this instance.
    /// </summary>
    private MercuryUSB mercury = new MercuryUSB();
    private FlowLayoutPanel panel = new FlowLayoutPanel();
    private TextBox console = new TextBox();
    private ProgressBar progress = new ProgressBar();
    private Label state = new Label();
    private CheckBox byIndex = new CheckBox();
    /// <summary>
    /// Assigned by AddBox while the constructor runs, so they are null until then.
    /// </summary>
    private NumericUpDown index, address, data, pins, serial;

    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }

    public MainForm()
    {
        Text = "Mercury Programmer";
        Width = 760;
        Height = 520;

        panel.Dock = DockStyle.Top;
        panel.AutoSize = true;
        console.Dock = DockStyle.Fill;
        console.Multiline = true;
        console.ReadOnly = true;
        console.ScrollBars = ScrollBars.Vertical;
        progress.Dock = DockStyle.Bottom;
        // Progress values are on a 0 to 1000 scale; ShowProperty assigns mercury.progress
        // directly, and a value outside that range would throw.
        progress.Maximum = 1000;
        // Docked controls are laid out from the last added back to the first, so the top panel and
        // bottom bar take their space first and the console, added first, fills what remains.
        Controls.Add(console);
        Controls.Add(progress);
        Controls.Add(panel);

        /* Connection */
        AddButton("Connect", delegate { mercury.Connect(byIndex.Checked, (uint)index.Value); });
        byIndex.Text = "By index";
        byIndex.AutoSize = true;
        panel.Controls.Add(byIndex);
        // The Connect delegate above reads index only when it is clicked, so it can be created
        // before this box exists.
        index = AddBox("", false, 255);
        AddButton("Disconnect", delegate { mercury.Disconnect(); });
        AddButton("List devices", delegate { mercury.ListDevices(); });
        state.AutoSize = true;
        panel.Controls.Add(state);
        // The flow break after the state label starts the flash buttons on a new row; the other
        // SetFlowBreak calls do the same for each group.
        panel.SetFlowBreak(state, true);

        /* Flash */
        AddButton("Identify flash", delegate { mercury.FlashIdentify(); });
        AddButton("Erase flash", delegate { mercury.FlashChipErase(); });
        panel.SetFlowBreak(AddButton("Write bitstream...", delegate { WriteBitstream(); }), true);

        /* FPGA registers */
        address = AddBox("Address 0x", true, 0xFF);
        data = AddBox("Data 0x", true, int.MaxValue);
        // The default minimum of 0 would reject negative register values, and setting Value out of
        // range throws; an int such as 0xDEADBEEF read back is negative.
        data.Minimum = int.MinValue;
        AddButton("Read", delegate { mercury.RegisterRead((byte)address.Value); });
        panel.SetFlowBreak(AddButton("Write", delegate { mercury.RegisterWrite((byte)address.Value, (int)data.Value); }), true);

        /* Tests and board set-up */
        AddButton("Loopback test", delegate { mercury.TestLoopback(); });
        pins = AddBox("Pins 0x", true, 0xFF);
        AddButton("Set pins", delegate { mercury.SetPins((byte)pins.Value); });
        serial = AddBox("Serial", false, int.MaxValue);
        AddButton("Write EEPROM", delegate { mercury.WriteEEPROM((int)serial.Value); });

        // MercuryUSB raises PropertyChanged on its own threads; the window's thread shows it. The
        // console is read here, by the thread that wrote it, as it is not safe to read while
        // another thread writes it.
        Load += delegate
        {
            mercury.PropertyChanged += delegate (object sender, PropertyChangedEventArgs e)
            {
                // Only the console text is copied here, so ShowProperty receives the text as it
                // was when the event was raised.
                string text = e.PropertyName == "console" ? mercury.console : null;
                BeginInvoke(new Action<string, string>(ShowProperty), e.PropertyName, text);
            };
            // The handler is attached before init, so PropertyChanged events raised from init
            // onwards reach the window.
            mercury.init();
        };
    }

    private Button AddButton(string text, EventHandler click)
    {
        Button button = new Button();
        button.Text = text;
        button.AutoSize = true;
        button.Click += click;
        panel.Controls.Add(button);
        return button;
    }

    private NumericUpDown AddBox(string label, bool hex, decimal maximum)
    {
        if (label != "")
        {
            Label name = new Label();
            name.Text = label;
            name.AutoSize = true;
            name.Anchor = AnchorStyles.Left;
            panel.Controls.Add(name);
        }
        // Only hexadecimal boxes use HexBox, for its 8-digit display of negative values.
        NumericUpDown box = hex ? new HexBox() : new NumericUpDown();
        box.Maximum = maximum;
        // Only a hex box wider than two digits, such as the data box, gets 90 pixels; all others
        // get 60.
        box.Width = hex && maximum > 0xFF ? 90 : 60;
        panel.Controls.Add(box);
        return box;
    }

    // Hexadecimal boxes read text as a 32-bit int, so the data box holds an int. This one shows
    // it in 8 digits, where NumericUpDown would show a negative one in 16.
    private class HexBox : NumericUpDown
    {
        public HexBox()
        {
            Hexadecimal = true;
        }

        protected override void UpdateEditText()
        {
            // Marks the text change as the control's own, so setting Text is not handled as the
            // user's typing.
            ChangingText = true;
            // The cast makes the value 32-bit before formatting, so Value -1 shows as FFFFFFFF.
            Text = ((int)Value).ToString("X");
        }
    }

    private void WriteBitstream()
    {
        OpenFileDialog dialog = new OpenFileDialog();
        // A cancelled dialog starts nothing.
        if (dialog.ShowDialog() == DialogResult.OK)
            mercury.FlashWriteBitstream(dialog.FileName);
    }

    private void ShowProperty(string name, string text)
    {
        if (name == "console")
        {
            console.Text = text;
            console.SelectionStart = console.TextLength;
            console.ScrollToCaret();
        }
        else if (name == "progress")
        {
            // A progress of exactly 1 switches the bar to an endless marquee; any other value
            // shows as a filled fraction of 1000.
            progress.Style = mercury.progress == 1 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            progress.Value = mercury.progress;
        }
        else if (name == "connected")
            state.Text = mercury.connected ? "Connected" : "Not connected";
        else if (name == "dataread")
            data.Value = mercury.dataread;
    }
}

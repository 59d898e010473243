/*
 * Main window of the tool: the user picks a workbook, chooses whether C# classes are generated,
 * and starts a run that loads the workbook and writes the outputs on a background task. The window
 * binds its own path and option properties through grid_mainwindow, while the window's DataContext
 * is the DataInfos instance, whose Progress can be bound. Errors raised during the run arrive
 * through ErrorMsgbox and are shown on the UI thread.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Autogen_WS
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        DataInfos di;

        private string _xlsxPath;
        private string _csharpPath;
        private bool _isCreateCSharp;

        public string XlsxPath
        {
            set
            {
                if (String.Equals(_xlsxPath, value, StringComparison.Ordinal))
                    return;
                _xlsxPath = value;
                NotifyPropertyChanged("XlsxPath");
            }
            get
            {
                return _xlsxPath;
            }
        }

        public string CSharpPath
        {
            set
            {
                if (String.Equals(_csharpPath, value, StringComparison.Ordinal))
                    return;
                _csharpPath = value;
                NotifyPropertyChanged("CSharpPath");
            }
            get
            {
                return _csharpPath;
            }
        }
    
        public bool IsCreateCSharp
        {
            get
            {
                return _isCreateCSharp;
            }
            set
            {
                if (_isCreateCSharp == value)
                    return;
                _isCreateCSharp = value;
                NotifyPropertyChanged("IsCreateCSharp");
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            di = new DataInfos();
            // The loader calls this from the worker thread, so the message box is posted to the
            // window's dispatcher instead of being shown directly.
            di.ErrorMsgbox = (msg) => {
                this.Dispatcher.BeginInvoke((Action<string>)((_msg) => {
                    MessageBox.Show(_msg);
                }), msg);
            };
            this.DataContext = di;
            grid_mainwindow.DataContext = this;
        }

        private async void button1_Click(object sender, RoutedEventArgs e)
        {
            System.IO.FileInfo fi;

            // FileInfo's constructor throws for a null or empty path, which is how an unselected
            // file is caught.
            try
            {
                fi = new System.IO.FileInfo(XlsxPath);
            }
            catch
            {
                MessageBox.Show("请选择文件....", "Error");
                return;
            }

            if (!fi.Exists)
            {
                MessageBox.Show("文件不存在！", "Error");
                return;
            }

            // The whole load and generation runs off the UI thread, reading XlsxPath and
            // IsCreateCSharp inside the task. A false result shows nothing here, since each false
            // return on this path is preceded by an ErrorMsgbox call.
            bool ret = await Task<bool>.Factory.StartNew(() => {
                if (!di.LoadXlsxFile(XlsxPath))
                    return false;

                if (IsCreateCSharp)
                {
                    if (!di.Gen_CS())
                        return false;
                }

                return di.Gen_WS_Json();
            });

            if (ret == true)
            {
                MessageBox.Show("完成");
            }
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void button3_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Title = "请选择HMI资源表";
            openFileDialog1.Filter = "excel文件(*.xlsx,*xlsm)|*.xlsx;*.xlsm";
            if (openFileDialog1.ShowDialog() == true)
            {
                XlsxPath = openFileDialog1.FileName;
            }
        }

        /// <summary>
        /// Callers pass the property name as a literal, so it must match the property's name for
        /// bindings to refresh.
        /// </summary>
        protected void NotifyPropertyChanged(String propertyname)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyname));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Only updates CSharpPath, which raises PropertyChanged for bindings.
        /// </summary>
        private void button4_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Title = "请选择 WeightC.cs";
            openFileDialog1.Filter = "cs文件(*.cs)|*.cs";
            if (openFileDialog1.ShowDialog() == true)
            {
                CSharpPath = openFileDialog1.FileName;
            }
        }
    }
}

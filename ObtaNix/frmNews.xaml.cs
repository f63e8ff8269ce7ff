/*
 * A window that fetches the news list for a logged-in user once it has loaded and shows the list
 * in a grid. The constructor only stores the user. The Loaded handler subscribes to the news
 * event, unsubscribes when the window closes, and starts the request; the reply is bound on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using TvCore;

namespace ObtaNix
{
    /// <summary>
    /// Логика взаимодействия для frmNews.xaml
    /// </summary>
    public partial class frmNews : Window
    {
        TvUser m_user;
        List<NewsInfo> _news;  
        public frmNews(TvUser User,Window Owner)
        {
            InitializeComponent();
            var _icon = Utils.GetIcon();
            if (_icon != null)
                this.Icon = _icon;
            m_user = User;
            this.Loaded += FrmNews_Loaded;   
        }

        private void FrmNews_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a logged-in user no request is made, so the progress indicator stays visible
            // and the grid stays empty.
            if (m_user != null && m_user.IsLogedIn)
            {
                m_user.OnNewsReceived += M_user_OnNewsReceived;
                // Unsubscribing on close stops the user object from calling back into a closed
                // window.
                this.Closed += (s, a) => m_user.OnNewsReceived -= M_user_OnNewsReceived;
                m_user.GetNewsAsync();
            }
                
        }

        private void M_user_OnNewsReceived(object Sender, TvNewsEventArgs Args)
        {
            _news = Args.News; 
            // The news event may be raised off the UI thread, so hiding the progress indicator and
            // binding the grid go through the dispatcher.
            Application.Current.Dispatcher.Invoke(new Action(PopulateData));
        }
        private void PopulateData()
        {
            progress.Visibility = Visibility.Hidden;
            dgvNews.ItemsSource = _news;
        }
    }
}

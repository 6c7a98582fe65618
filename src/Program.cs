/*
 * Builds the player's one WPF window in code and runs it. The constructor lays out a navigation
 * column beside a five-row body: header, video and detail pane, guide bar, library grid and status
 * line. Load fetches a section's catalog through ApiClient into a per-section cache, Filter turns
 * the current items into numbered LibraryRow objects, and LoadVisibleGuide and SelectDetail fill
 * in guide text asynchronously. The generation and selectionGeneration counters are bumped
 * whenever shown rows or the selection may be stale, and async work compares them before writing
 * to the UI. Playback uses LibVLC, which is created on first use, and account changes go through a
 * modal dialog that saves through Store.
 */
using System.ComponentModel;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace LanraLia;

/// <summary>
/// WPF needs a single-threaded apartment on its UI thread. Run shows the window and returns when
/// the application shuts down.
/// </summary>
public static class Program{[STAThread]public static void Main()=>new System.Windows.Application().Run(new MainWindow());}
/// <summary>
/// One grid row. Number is the 1-based position in the filtered list, and Now and Next raise
/// PropertyChanged so guide text filled in later appears in rows already shown.
/// </summary>
public sealed class LibraryRow(Item item,int number):INotifyPropertyChanged{
public Item Item{get;}=item;public int Number{get;}=number;
public string Name=>Item.Name;public string Artwork=>Item.Artwork;
/// <summary>
/// TV rows start with a guide placeholder and other kinds show their kind. Next prompts only for
/// shows that are not episodes.
/// </summary>
string now=item.Kind=="TV"?"Guide not loaded":item.Kind,next=item.Kind=="Shows"&&!item.Episode?"Open episodes":"";
public string Now{get=>now;set{now=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Now)));}}
public string Next{get=>next;set{next=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Next)));}}
public event PropertyChangedEventHandler? PropertyChanged;}
public class MainWindow : Window {
 static readonly Brush Mint=ColorBrush("#57E4C3"), Back=ColorBrush("#0E1719"), Panel=ColorBrush("#1B2529"), Side=ColorBrush("#192327"), Ink=ColorBrush("#E7EEEE");
 readonly ApiClient api=new();
 SavedState state=new(null,[]);
 readonly TextBlock title=new(), status=new(), detailTitle=new(), detailText=new(), guideHeading=new(), clock=new();
 readonly TextBox search=new(); readonly ComboBox category=new();
 readonly DataGrid list=new(); readonly Grid shell=new(), body=new(), hero=new(); readonly StackPanel detail=new();
 /// <summary>
 /// cache holds one Catalog per section name. A refresh drops that section's entry, and an account
 /// change clears it entirely.
 /// </summary>
 readonly Dictionary<string,Button> navigation=[]; readonly Dictionary<string,Catalog> cache=[];
 string section="TV"; bool busy;
 /// <summary>
 /// guideCache maps an item id to its load time and rows, and guideGate allows two guide requests
 /// at once. generation invalidates guide results for the shown rows, and selectionGeneration
 /// invalidates detail-pane results.
 /// </summary>
 readonly Dictionary<string,(double Loaded,List<GuideEntry> Rows)> guideCache=[]; readonly SemaphoreSlim guideGate=new(2); bool closed; int generation, selectionGeneration;
 List<Item> current=[]; readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromSeconds(30)};
 readonly VideoView video=new(); readonly Border videoBorder=new(); readonly TextBlock placeholder=new(); LibVLC? vlc; MediaPlayer? mediaPlayer; WindowState priorState; bool full; readonly Slider volume;
 readonly Thickness normalMargin=new(22,18,22,10);
 /// <summary>
 /// guideLoading stops LoadVisibleGuide passes from overlapping, and guideAgain records a call that
 /// arrived during a pass so one more pass follows.
 /// </summary>
 bool guideLoading;bool guideAgain;
 public MainWindow() {
  Title="LanraLia TV · Windows Preview 0.1.0"; Width=1380; Height=840; MinWidth=960; MinHeight=660; Background=Back; Foreground=Ink; FontFamily=new FontFamily("Segoe UI");FontSize=14;
  shell.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(200)}); shell.ColumnDefinitions.Add(new ColumnDefinition()); Content=shell;
  DockPanel nav=new(){Background=Side}; shell.Children.Add(nav);
  StackPanel brand=new(){Margin=new Thickness(16,38,12,30)}; brand.Children.Add(new Image{Source=new BitmapImage(new Uri("pack://application:,,,/brand.png")),Width=160,Height=90,Stretch=Stretch.Uniform}); DockPanel.SetDock(brand,Dock.Top); nav.Children.Add(brand);
  var settings=Button("⚙   Settings",AccountDialog);settings.Margin=new Thickness(12,12,12,14);DockPanel.SetDock(settings,Dock.Bottom);nav.Children.Add(settings);
  StackPanel mainNavigation=new(); nav.Children.Add(mainNavigation);
  var searchNavigation=Button("⌕   Search",()=>{search.Focus();search.SelectAll();});searchNavigation.Margin=new Thickness(12,4,12,4);mainNavigation.Children.Add(searchNavigation);
  // Each key is the section name Load switches on and the key MarkNavigation compares with section
  // to highlight the button.
  foreach((string name, string label) in new[]{("TV","▣   TV"),("Movies","▤   Movies"),("Shows","▢   Shows"),("My list","♡   My list")}) {
   var button=Button(label,async()=>await Load(name));button.Margin=new Thickness(12,4,12,4);button.HorizontalContentAlignment=HorizontalAlignment.Left;navigation[name]=button;mainNavigation.Children.Add(button);
  }
  Grid.SetColumn(body,1);body.Margin=normalMargin;shell.Children.Add(body);
  // Body rows are header, hero, guide bar, library grid and status line. ToggleFullscreen restores
  // these same heights by index.
  foreach(var height in new GridLength[]{new(70),new(224),new(54),new(1,GridUnitType.Star),new(34)}) body.RowDefinitions.Add(new RowDefinition{Height=height});
  DockPanel top=new();Place(body,top,0); title.Text="Live TV"; title.FontSize=28; title.FontWeight=FontWeights.Bold;title.VerticalAlignment=VerticalAlignment.Center;top.Children.Add(title);
  clock.Text=DateTime.Now.ToShortTimeString(); clock.Foreground=Brushes.Gray; clock.VerticalAlignment=VerticalAlignment.Center; clock.Margin=new Thickness(12,0,0,0); DockPanel.SetDock(clock,Dock.Right); top.Children.Add(clock);
  // Refresh reloads the current section, dropping its cached catalog and every cached guide.
  var refresh=Button("↻",async()=>await Load(section,true));refresh.ToolTip="Refresh library";refresh.VerticalAlignment=VerticalAlignment.Center;DockPanel.SetDock(refresh,Dock.Right);top.Children.Add(refresh);
  search.Width=240;search.Height=36;search.HorizontalAlignment=HorizontalAlignment.Right;search.VerticalContentAlignment=VerticalAlignment.Center;search.Background=Panel;search.Foreground=Ink;search.Padding=new Thickness(10,0,10,0);search.BorderThickness=new Thickness(0);search.ToolTip="Search this library";AutomationProperties.SetName(search,"Search library");search.TextChanged+=(_,_)=>Filter();top.Children.Add(search);
  Place(body,hero,1);hero.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(370)});hero.ColumnDefinitions.Add(new ColumnDefinition());
  videoBorder.Background=Brushes.Black;videoBorder.CornerRadius=new CornerRadius(4);hero.Children.Add(videoBorder);
  DockPanel videoStage=new();videoBorder.Child=videoStage;
  StackPanel videoControls=new(){Orientation=Orientation.Horizontal,Background=Panel};DockPanel.SetDock(videoControls,Dock.Bottom);videoStage.Children.Add(videoControls);
  videoControls.Children.Add(Button("▶ / Ⅱ",()=>mediaPlayer?.Pause()));videoControls.Children.Add(Button("□",StopPlayback));videoControls.Children.Add(Button("⛶",ToggleFullscreen));
  // The slider only reaches the player once it exists, and a newly created player takes the
  // current slider value in OpenSelected.
  volume=new(){Width=80,Minimum=0,Maximum=100,Value=80,Margin=new Thickness(6),VerticalAlignment=VerticalAlignment.Center,ToolTip="Volume"};volume.ValueChanged+=(_,_)=>{if(mediaPlayer is not null)mediaPlayer.Volume=(int)volume.Value;};videoControls.Children.Add(volume);
  placeholder.Text="▷\n\nChoose something to watch";placeholder.TextAlignment=TextAlignment.Center;placeholder.Foreground=Ink;placeholder.FontWeight=FontWeights.SemiBold;placeholder.VerticalAlignment=VerticalAlignment.Center;placeholder.IsHitTestVisible=false;video.Content=placeholder;videoStage.Children.Add(video);
  detail.Margin=new Thickness(24,0,0,0);Grid.SetColumn(detail,1);hero.Children.Add(detail);detailTitle.Text="Live TV";detailTitle.FontSize=28;detailTitle.FontWeight=FontWeights.Bold;detailTitle.TextWrapping=TextWrapping.Wrap;detail.Children.Add(detailTitle);
  detailText.Text="Select a channel to see its program information.";detailText.TextWrapping=TextWrapping.Wrap;detailText.Foreground=Brushes.Gray;detailText.Margin=new Thickness(0,12,0,12);detailText.MaxHeight=108;detailText.TextTrimming=TextTrimming.CharacterEllipsis;detail.Children.Add(detailText);
  StackPanel actions=new(){Orientation=Orientation.Horizontal};actions.Children.Add(Button("Watch / Open",async()=>await OpenSelected()));actions.Children.Add(Button("♡ Save",SaveFavorite));detail.Children.Add(actions);
  DockPanel guideBar=new();guideBar.VerticalAlignment=VerticalAlignment.Center;Place(body,guideBar,2);guideHeading.Text="CHANNEL GUIDE";guideHeading.Foreground=Mint;guideHeading.FontWeight=FontWeights.Bold;guideHeading.FontSize=12;guideHeading.VerticalAlignment=VerticalAlignment.Center;guideBar.Children.Add(guideHeading);
  TextBlock nowNext=new(){Text="Now / Next",Foreground=Brushes.Gray};nowNext.VerticalAlignment=VerticalAlignment.Center;nowNext.Margin=new Thickness(18,0,6,0);DockPanel.SetDock(nowNext,Dock.Right);guideBar.Children.Add(nowNext);
  // SelectionChanged also fires when Load or OpenSelected reset the list to its first entry, so
  // changing the category always refilters.
  category.Width=245; category.DisplayMemberPath="Name"; category.Background=Panel; category.Foreground=Brushes.Black; category.SelectionChanged += (_,_) => Filter();category.VerticalAlignment=VerticalAlignment.Center;DockPanel.SetDock(category,Dock.Right);guideBar.Children.Add(category);
  // With virtualization only realized rows have containers, so the ContainerFromItem check in
  // LoadVisibleGuide skips most off-screen rows.
  list.AutoGenerateColumns=false;list.IsReadOnly=true;list.CanUserAddRows=false;list.CanUserDeleteRows=false;list.CanUserReorderColumns=false;list.SelectionMode=DataGridSelectionMode.Single;list.SelectionUnit=DataGridSelectionUnit.FullRow;list.HeadersVisibility=DataGridHeadersVisibility.None;list.RowHeight=47;list.Background=Back;list.Foreground=Ink;list.RowBackground=Panel;list.AlternatingRowBackground=ColorBrush("#202C30");list.BorderThickness=new Thickness(0);list.GridLinesVisibility=DataGridGridLinesVisibility.None;list.HorizontalGridLinesBrush=Back;list.VerticalGridLinesBrush=Back;list.EnableRowVirtualization=true;list.EnableColumnVirtualization=true;
  list.Columns.Add(new DataGridTextColumn{Binding=new Binding("Number"),Width=36});
  FrameworkElementFactory image=new(typeof(Image));image.SetBinding(Image.SourceProperty,new Binding("Artwork"));image.SetValue(WidthProperty,36d);image.SetValue(HeightProperty,32d);image.SetValue(Image.StretchProperty,Stretch.Uniform);
  list.Columns.Add(new DataGridTemplateColumn{Width=46,CellTemplate=new DataTemplate{VisualTree=image}});
  list.Columns.Add(new DataGridTextColumn{Binding=new Binding("Name"),Width=new DataGridLength(1.15,DataGridLengthUnitType.Star)});
  list.Columns.Add(new DataGridTextColumn{Binding=new Binding("Now"),Width=new DataGridLength(1.5,DataGridLengthUnitType.Star)});
  list.Columns.Add(new DataGridTextColumn{Binding=new Binding("Next"),Width=new DataGridLength(1.5,DataGridLengthUnitType.Star)});
  var style=new Style(typeof(DataGridCell));style.Setters.Add(new Setter(Control.BorderThicknessProperty,new Thickness(0)));style.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(8)));style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty,VerticalAlignment.Center));list.CellStyle=style;
  list.SelectionChanged+=async(_,_)=>await SelectDetail();list.MouseDoubleClick+=async(_,_)=>await OpenSelected();list.KeyDown+=async(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;await OpenSelected();}};
  // Only vertical scrolling starts a guide pass. The returned task is discarded, and
  // LoadVisibleGuide itself collapses overlapping calls.
  list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_,e)=>{if(e.VerticalChange!=0)_=LoadVisibleGuide();}));Place(body,list,3);
  status.Text="Sign in to LanraLia TV in Settings";status.Foreground=Brushes.Gray;status.FontSize=11;status.VerticalAlignment=VerticalAlignment.Center;Place(body,status,4);
  KeyDown+=(_,e)=>{if(e.Key==Key.F11){ToggleFullscreen();e.Handled=true;}else if(e.Key==Key.Escape&&full){ToggleFullscreen();e.Handled=true;}};
  // On start the saved state is loaded. When an account exists, the resolved address is tried with
  // the saved credentials and is stored only if the provider accepts it. Otherwise the old address
  // stays and TV loads anyway. Without an account only the navigation highlight is set.
  Loaded+=async(_,_)=>{try{state=Store.Load();if(state.Account!=null){string address=await LanraLiaConfiguration.Resolve();if(address!=state.Account.Address){try{Account update=state.Account with{Address=address};await api.Authenticate(update);SavedState saved=state with{Account=update};Store.Save(saved);state=saved;LanraLiaConfiguration.Accept(address);}catch{status.Text="Keeping your saved server connection.";}}await Load("TV");}else MarkNavigation();}catch{status.Text="Saved account could not be opened. Existing data was left unchanged.";}};
  // Every 30 seconds the clock updates and a guide pass runs, so Now and Next move on as programs
  // end while cached guides are reused.
  timer.Tick += async(_,_)=>{clock.Text=DateTime.Now.ToShortTimeString();await LoadVisibleGuide();};timer.Start();
  // Closing sets closed and bumps both counters so pending async work drops its results. The
  // VideoView is detached before the player and LibVLC are disposed.
  Closed+=(_,_)=>{closed=true;generation++;selectionGeneration++;timer.Stop();video.MediaPlayer=null;mediaPlayer?.Stop();mediaPlayer?.Dispose();vlc?.Dispose();api.Dispose();};
 }
 static Brush ColorBrush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
 /// <summary>
 /// The action is called directly from Click, so an async lambda passed here becomes an async void
 /// handler that is not awaited.
 /// </summary>
 public static Button Button(string text,Action action) {
  Button button=new();button.Content=text;button.Background=Panel;button.Foreground=Ink;button.Padding=new Thickness(12,10,12,10);button.Margin=new Thickness(0,0,6,0);button.BorderThickness=new Thickness(0);button.Cursor=Cursors.Hand;button.Click+=(_,_)=>action();return button;
 }
 Item? Selected=>(list.SelectedItem as LibraryRow)?.Item;
 /// <summary>
 /// The selected section's button takes inverted colors, and every other button gets the default
 /// ones.
 /// </summary>
 void MarkNavigation() {foreach(var item in navigation){item.Value.Background=item.Key==section?Ink:Panel;item.Value.Foreground=item.Key==section?Back:Ink;}}
 /// <summary>
 /// Serializes user-started loads: a call made while another runs returns at once without running
 /// its action. InvalidOperationException shows its own message, and ApiFailure and all other
 /// errors get fixed wording.
 /// </summary>
 async Task Run(Func<Task> action) {
  if(busy)return;busy=true;
  try{await action();}catch(InvalidOperationException e){status.Text=e.Message;}catch(ApiFailure){status.Text="The service rejected this request. Check your account and try again.";}catch{status.Text="Could not complete the request. Check your connection and try again.";}finally{busy=false;}
 }
 async Task Load(string kind,bool refresh=false) => await Run(async () => {
  // The counters are bumped before any await so guide and detail results from the previous section
  // are discarded. The grid is emptied while the new catalog loads.
  section=kind; title.Text=kind=="TV"?"Live TV":kind; guideHeading.Text=kind=="TV"?"CHANNEL GUIDE":kind.ToUpperInvariant(); MarkNavigation(); generation++;selectionGeneration++;current=[];list.ItemsSource=null;search.Text=""; status.Text="Loading…";
  // My list never touches the network. It shows state.Favorites with only the empty-id "All
  // categories" entry.
  if(kind=="My list"){current=state.Favorites;category.ItemsSource=new[]{new Group("","All categories")};category.SelectedIndex=0;Filter();return;}
  detailTitle.Text=title.Text;detailText.Text=kind=="TV"?"Select a channel to see its program information.":"Select an item to watch or explore episodes.";
  if(state.Account==null){status.Text="Connect your provider in Settings. No content is included.";return;}
  // A refresh clears cached guides for every channel, not just this section's.
  if(refresh){cache.Remove(kind);guideCache.Clear();}
  // The catalog is fetched only when it is not cached. The first category entry has an empty id,
  // which Filter treats as no category filter.
  if(!cache.ContainsKey(kind))cache[kind]=await api.Catalog(state.Account,kind);Catalog catalog=cache[kind];current=catalog.Items;category.ItemsSource=new[]{new Group("",kind=="TV"?"All channels":"All categories")}.Concat(catalog.Groups);category.SelectedIndex=0;Filter();
 });
 void Filter() {
  // An item is shown when its category matches, or no category is set, and its name contains the
  // search text in any letter case. Empty search text matches everything. Numbering restarts at 1
  // for each result, so if 2 of 3 items match they get Number 1 and 2. Bumping generation discards
  // guide results meant for the old rows.
  generation++;string group=(category.SelectedItem as Group)?.Id??"";var shown=current.Where(i=>(group==""||i.Category==group)&&i.Name.Contains(search.Text,StringComparison.OrdinalIgnoreCase)).Select((i,n)=>new LibraryRow(i,n+1)).ToList();list.ItemsSource=shown;status.Text=$"{shown.Count:N0} items · ↑↓ Browse · Enter Watch / Open · F11 Fullscreen · LanraLia Windows 0.1.0";
  // Queued at Background priority, below layout and render, so the new rows have containers when
  // LoadVisibleGuide checks their visibility.
  Dispatcher.BeginInvoke(new Func<Task>(async()=>await LoadVisibleGuide()),DispatcherPriority.Background);
 }
 /// <summary>
 /// Guide rows for a channel are reused for 120 seconds. The cache is checked again
 /// after the gate because another caller may have filled it while this one waited. The account is
 /// captured before awaiting, and results are dropped if the account changed or the window closed,
 /// so one account's guide never lands in another's cache. Past 300 entries the whole cache is
 /// cleared rather than trimmed.
 /// </summary>
 async Task<List<GuideEntry>> Guide(Item item) {Account? account=state.Account;if(account==null)return[];if(guideCache.TryGetValue(item.Id,out var saved)&&Protocol.Now-saved.Loaded<120)return saved.Rows;await guideGate.WaitAsync();try{if(account!=state.Account||closed)return[];if(guideCache.TryGetValue(item.Id,out saved)&&Protocol.Now-saved.Loaded<120)return saved.Rows;var rows=await api.Guide(account,item);if(account==state.Account&&!closed){if(guideCache.Count>300)guideCache.Clear();guideCache[item.Id]=(Protocol.Now,rows);}return rows;}finally{guideGate.Release();}}
 /// <summary>
 /// A pass takes at most 24 visible TV rows and loads their guides concurrently, with guideGate
 /// inside Guide limiting requests to two at once. Results and error text are written only while
 /// generation is unchanged, so a refilter or section switch mid-pass discards them. If another
 /// call arrived meanwhile, exactly one more pass runs afterwards.
 /// </summary>
 async Task LoadVisibleGuide(){if(closed||state.Account==null)return;if(guideLoading){guideAgain=true;return;}guideLoading=true;int version=generation;try{await Task.WhenAll(list.Items.Cast<LibraryRow>().Where(r=>r.Item.Kind=="TV").Where(r=>list.ItemContainerGenerator.ContainerFromItem(r) is DataGridRow row&&row.IsVisible).Take(24).ToList().Select(async r=>{try{var rows=await Guide(r.Item);if(version!=generation||closed)return;var now=Protocol.NowNext(rows,Protocol.Now);r.Now=now.Now?.Title??"No program information";r.Next=now.Next?.Title??"—";}catch{if(version==generation){r.Now="Guide unavailable";r.Next="—";}}}));}finally{guideLoading=false;if(guideAgain&&!closed){guideAgain=false;await LoadVisibleGuide();}}}
 /// <summary>
 /// selectionGeneration is bumped before the null check, so clearing the selection still cancels a
 /// pending detail load. Only TV items load a guide. The text then shows the current title and
 /// description, plus the next title when one exists.
 /// </summary>
 async Task SelectDetail() {var item=Selected;int request=++selectionGeneration;if(item==null)return;detailTitle.Text=item.Name;detailText.Text=item.Kind=="TV"?"Loading program information…":item.Kind=="Shows"&&!item.Episode?"Open this show to choose an episode.":"Ready to watch.";if(item.Kind!="TV")return;try{var rows=await Guide(item);if(request!=selectionGeneration||closed)return;var now=Protocol.NowNext(rows,Protocol.Now);detailText.Text=now.Now==null?"No current program information supplied by your provider.":now.Now.Title+"\n\n"+now.Now.Description+(now.Next!=null?"\n\nNext: "+now.Next.Title:"");}catch{if(request==selectionGeneration)detailText.Text="Program information is currently unavailable.";}}
 /// <summary>
 /// Toggles the selected item: an entry with the same id, kind and episode flag is removed, or the
 /// item is appended if none matched. Store.Save runs before state is replaced, so a failed save
 /// leaves memory unchanged. When My list is showing, it refilters at once.
 /// </summary>
 void SaveFavorite() {var item=Selected;if(item==null)return;try{var favorites=state.Favorites.ToList();if(favorites.RemoveAll(i=>i.Id==item.Id&&i.Kind==item.Kind&&i.Episode==item.Episode)==0)favorites.Add(item);SavedState update=state with{Favorites=favorites};Store.Save(update);state=update;if(section=="My list"){current=favorites;Filter();}status.Text="My list updated.";}catch{status.Text="Your favorites could not be saved.";}}
 async Task OpenSelected() {
  // The item is read before Run, so the one opened is the one selected when the user acted.
  // Without an account nothing happens.
  Item? item=Selected;if(item==null||state.Account==null)return;await Run(async()=>{
   // Opening a show swaps the grid to its episodes without changing section or caching them.
   // Opening one of those episodes then plays it.
   if(item.Kind=="Shows"&&!item.Episode){generation++;current=await api.Episodes(state.Account,item);title.Text=item.Name;search.Text="";category.ItemsSource=new[]{new Group("","All episodes")};category.SelectedIndex=0;Filter();return;}
   // LibVLC and the player are created only on the first playback and reused afterwards. Their
   // error event is raised off the UI thread, so it is marshalled through the Dispatcher before
   // touching controls.
   if(mediaPlayer is null){Core.Initialize();vlc=new LibVLC("--no-video-title-show","--http-user-agent=LanraLiaPlayerWindows/0.1.0");mediaPlayer=new MediaPlayer(vlc);video.MediaPlayer=mediaPlayer;mediaPlayer.Volume=(int)volume.Value;mediaPlayer.EncounteredError+=(_,_)=>Dispatcher.BeginInvoke(new Action(()=>{if(!closed){StopPlayback();status.Text="This video could not be played. Try another item or check your provider.";}}));}
   // Any current stream is stopped before the new Media plays. The Media object is disposed once
   // Play has been called.
   mediaPlayer.Stop();placeholder.Visibility=Visibility.Collapsed;using Media media=new(vlc!,Protocol.Stream(state.Account,item));mediaPlayer.Play(media);status.Text="Playing: "+item.Name+" · F11 Fullscreen";
  });
 }
 /// <summary>
 /// Shows the placeholder again and keeps the player for the next item.
 /// </summary>
 void StopPlayback(){mediaPlayer?.Stop();placeholder.Visibility=Visibility.Visible;}
 /// <summary>
 /// Fullscreen keeps only the hero's video column. Every other body row, the navigation column and
 /// the detail pane collapse, and the window is set to Normal before its style changes and it is
 /// maximized again. Leaving restores the prior window state and the constructor's row heights by
 /// index.
 /// </summary>
 void ToggleFullscreen() { if(!full){priorState=WindowState;WindowState=WindowState.Normal;WindowStyle=WindowStyle.None;WindowState=WindowState.Maximized;}else{WindowState=WindowState.Normal;WindowStyle=WindowStyle.SingleBorderWindow;WindowState=priorState;} full=!full;foreach(UIElement item in body.Children)if(!ReferenceEquals(item,hero))item.Visibility=full?Visibility.Collapsed:Visibility.Visible;foreach(UIElement item in shell.Children)if(!ReferenceEquals(item,body))item.Visibility=full?Visibility.Collapsed:Visibility.Visible;shell.ColumnDefinitions[0].Width=new GridLength(full?0:200);body.Margin=full?new Thickness(0):normalMargin;hero.ColumnDefinitions[0].Width=full?new GridLength(1,GridUnitType.Star):new GridLength(370);hero.ColumnDefinitions[1].Width=full?new GridLength(0):new GridLength(1,GridUnitType.Star);detail.Visibility=full?Visibility.Collapsed:Visibility.Visible;for(int i=0;i<5;i++)body.RowDefinitions[i].Height=full?(i==1?new GridLength(1,GridUnitType.Star):new GridLength(0)):new[]{new GridLength(70),new GridLength(224),new GridLength(54),new GridLength(1,GridUnitType.Star),new GridLength(34)}[i]; }
 void AccountDialog() {
  // The dialog refuses to open during a load. Playback and the guide timer stop while it shows,
  // and the finally block restarts the timer however the dialog closes. The Closing handler
  // cancels any close while a connect attempt runs.
  if(busy){status.Text="Wait for the library to finish loading, then open your account.";return;}StopPlayback();timer.Stop();Window w=new(){Title="LanraLia TV account",Owner=this,Width=530,Height=690,MinHeight=520,Background=Back,Foreground=Brushes.White,WindowStartupLocation=WindowStartupLocation.CenterOwner};DockPanel root=new(){Margin=new Thickness(24)};w.Content=root;TextBlock note=new(){TextWrapping=TextWrapping.Wrap,Foreground=Brushes.Orange,Margin=new Thickness(0,10,0,10)};StackPanel footer=new();DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);footer.Children.Add(note);StackPanel form=new();root.Children.Add(new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  // A blank password field keeps the saved password. Favorites survive only when the server and
  // username match the old account, so a new password keeps them while switching server or user
  // starts an empty list.
  TextBox field(string label,string text){form.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,14,0,6)});TextBox box=new(){Text=text,Padding=new Thickness(10),FontSize=16};form.Children.Add(box);return box;}TextBox user=field("Provider username",state.Account?.Username??"");form.Children.Add(new TextBlock{Text="Provider password",Margin=new Thickness(0,14,0,6)});PasswordBox password=new(){Padding=new Thickness(10),FontSize=16};form.Children.Add(password);form.Children.Add(new TextBlock{Text="Use HTTPS when your provider supports it. HTTP sends login details without encryption.\n\nCredentials are encrypted for your Windows user.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightGray,Margin=new Thickness(0,20,0,10)});bool connecting=false;Button connect=Button("Connect",async()=>{if(connecting)return;connecting=true;form.IsEnabled=false;footer.IsEnabled=false;note.Text="Connecting…";try{string address=await LanraLiaConfiguration.Resolve();string normalized=Protocol.Normalize(address);string username=user.Text.Trim();string pass=password.Password.Length>0?password.Password:(state.Account?.Password??"");Account account=new(normalized,username,pass);if(account.Username.Length==0||account.Password.Length==0)throw new InvalidOperationException("Enter your provider username and password.");await api.Authenticate(account);LanraLiaConfiguration.Accept(account.Address);SavedState saved=state with{Account=account,Favorites=state.Account?.Address==account.Address&&state.Account.Username==account.Username?state.Favorites:new()};
     // The new state is saved before it replaces state, so a failed save keeps the old account.
     // Both caches hold the previous account's data and are cleared. connecting is reset before
     // Close because the Closing handler cancels while it is set.
     Store.Save(saved);state=saved;cache.Clear();guideCache.Clear();password.Clear();connecting=false;w.Close();await Load("TV");
    }catch(InvalidOperationException e){note.Text=e.Message;}catch(ApiFailure){note.Text="The service did not accept this request. Check your details.";}catch{note.Text="Unable to connect. Check your connection and try again.";}finally{connecting=false;form.IsEnabled=true;footer.IsEnabled=true;}});footer.Children.Add(connect);w.Closing+=(_,e)=>{if(connecting)e.Cancel=true;};try{w.ShowDialog();}finally{timer.Start();}
 }
 /// <summary>
 /// Assigns the grid row and then adds the element to the parent grid.
 /// </summary>
 static void Place(Grid parent,UIElement element,int row) {Grid.SetRow(element,row);parent.Children.Add(element);}
}

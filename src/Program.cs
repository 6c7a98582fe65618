using System.ComponentModel;

namespace LanraLia;

public static class Program{[STAThread]public static void Main()=>new System.Windows.Application().Run(new MainWindow());}
public sealed class LibraryRow(Item item,int number):INotifyPropertyChanged{
public Item Item{get;}=item;public int Number{get;}=number;
public string Name=>Item.Name;public string Artwork=>Item.Artwork;
/// <summary>
/// TV rows start with a placeholder until the guide loads; other rows show their kind, and only a
/// show (not an episode) gets the "Open episodes" hint.
/// </summary>
string now=item.Kind=="TV"?"Guide not loaded":item.Kind,next=item.Kind=="Shows"&&!item.Episode?"Open episodes":"";
/// <summary>
/// Raises change notification so bound views update when guide text arrives later.
/// </summary>
public string Now{get=>now;set{now=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Now)));}}
public string Next{get=>next;set{next=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Next)));}}
public event PropertyChangedEventHandler? PropertyChanged;}

/*
 * Builds the main window's library interface in code: a left navigation rail, the module library
 * page with header, search box, category filters and tile area, and a detail panel for one module.
 * Page buttons are stored in navButtons by title so RefreshNavigation can highlight the current
 * page, while the installed-module list below them is rebuilt from Available() and IsInstalled on
 * each refresh. ShowLibrary keeps the search text in libraryQuery, so a rebuilt page starts with
 * the last query. The detail panel chooses between install, open, update, uninstall and roll back
 * from the manifest and the installed record read from modules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Toolbox.Core;
namespace Cynofen.Toolbox;
public sealed partial class MainWindow:Window
{
FrameworkElement LibraryNavigation()
{
 // LastChildFill gives the scroller, added last, whatever height is left between the top
 // navigation block and the bottom version label.
 DockPanel rail=new(){Width=167,LastChildFill=true};
 StackPanel brand=new(){Orientation=Orientation.Horizontal,Margin=new(11,17,8,18)};
 Image icon=ArtImage("mark",Stretch.Uniform);icon.Width=31;icon.Height=31;icon.Margin=new(0,0,8,0);brand.Children.Add(icon);
 StackPanel titles=new();titles.Children.Add(LibraryText("Cynofen",11,LibraryMuted,true));titles.Children.Add(LibraryText("Toolbox",17,LibraryInk,true));
 brand.Children.Add(titles);
 StackPanel nav=new(){Margin=new(8,0,8,0)};nav.Children.Add(brand);
 nav.Children.Add(NavigationButton("Library","\uE80A",ShowCatalog));
 nav.Children.Add(NavigationButton("Launcher","\uE945",OpenLauncher));
 nav.Children.Add(NavigationButton("Activity","\uE81C",ShowActivity));
 nav.Children.Add(NavigationButton("Settings","\uE713",ShowSettings));
 nav.Children.Add(new Border{Background=ColorBrush(LibraryLine),Height=1,Margin=new(6,13,6,12)});
 TextBlock installedTitle=LibraryText("Installed",11,LibraryMuted,true);installedTitle.Margin=new(9,0,0,6);nav.Children.Add(installedTitle);
 DockPanel.SetDock(nav,Dock.Top);
 rail.Children.Add(nav);
 TextBlock version=LibraryText($"Toolbox {CurrentRelease}",10,LibraryMuted);
 version.FontFamily=new("Cascadia Mono, Consolas");version.Margin=new(15,7,8,12);
 // Docked children must be added before the scroller; added after it, the version label would
 // become the fill child.
 DockPanel.SetDock(version,Dock.Bottom);rail.Children.Add(version);
 // installedNavigation is a shared panel that RefreshNavigation clears and refills; this scroller
 // only hosts it.
 rail.Children.Add(new ScrollViewer{Content=installedNavigation,Margin=new(8,0,8,0),
  VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
 Border border=new(){BorderBrush=ColorBrush(LibraryLine),BorderThickness=new(0,0,1,0),Background=ColorBrush(LibraryBand),Child=rail};
 return border;
}
/// <summary>
/// The key is only checked for null: page buttons pass none and are stored in navButtons by title,
/// while module buttons pass their id and stay out of the dictionary, so page highlighting never
/// touches them. A later button with the same title replaces the earlier entry.
/// </summary>
Button NavigationButton(string title,string glyph,Action open,string? key=null)
{
 StackPanel content=new(){Orientation=Orientation.Horizontal};
 // The fixed 23-unit glyph width lines up the titles of every rail button.
 TextBlock icon=LibraryText(glyph,13,LibraryViolet);icon.FontFamily=new("Segoe MDL2 Assets");icon.Width=23;content.Children.Add(icon);
 content.Children.Add(LibraryText(title,12,LibraryInk,true));
 Button button=new(){Content=content,Margin=new(0,1,0,1),Height=34,HorizontalContentAlignment=HorizontalAlignment.Left,
  Padding=new(9,0,7,0)};
 AutomationProperties.SetName(button,title);button.Click+=(_,_)=>open();
 if(key==null)navButtons[title]=button;
 return button;
}
void RefreshNavigation(string pageTitle)
{
 foreach(var candidate in navButtons)
 {
  // Ordinal equality: RefreshNavigation("Settings") paints only the Settings button as selected
  // and resets the rest to the rail background; a title with no button clears every highlight.
  bool selected=candidate.Key==pageTitle;
  candidate.Value.Background=ColorBrush(selected?"#272035":LibraryBand);
  candidate.Value.BorderBrush=ColorBrush(selected?"#65558F":LibraryBand);
 }
 // Rebuilt from scratch each call, so uninstalled modules drop out and the order follows
 // Available().
 installedNavigation.Children.Clear();
 foreach(var manifest in Available().Where(entry=>IsInstalled(entry.Id)))
  installedNavigation.Children.Add(NavigationButton(manifest.Title,"\uE7B8",()=>OpenTool(manifest.Id),manifest.Id));
 if(installedNavigation.Children.Count==0)
 {
  TextBlock empty=LibraryText("No modules installed",11,LibraryMuted);empty.Margin=new(9,2,0,0);
  installedNavigation.Children.Add(empty);
 }
}
void ShowLibrary()
{
 ResetPage("Library");
 // Ids ranked in artOrder come first by rank; unranked ids get int.MaxValue and follow, sorted by
 // title in the current culture. With ranks a:0 and b:1, unranked "Zip" and "Echo" give a, b,
 // Echo, Zip.
 var modules=Available().OrderBy(item=>artOrder.GetValueOrDefault(item.Id,int.MaxValue))
  .ThenBy(item=>item.Title,StringComparer.CurrentCulture).ToArray();
 // The outer scroller is disabled so the tile area and inspector scroll on their own while the
 // header and filters stay fixed.
 scroll.VerticalScrollBarVisibility=ScrollBarVisibility.Disabled;
 Grid shell=new();
 shell.ColumnDefinitions.Add(new());
 // The first column is star-sized and takes the remaining width; the inspector is held at 252.
 shell.ColumnDefinitions.Add(new(){Width=new(252)});
 DockPanel layout=new();
 Grid header=new(){Height=115,Margin=new(16,13,16,12),ClipToBounds=true};
 header.Children.Add(ArtImage("header",Stretch.UniformToFill));
 StackPanel headerText=new(){Margin=new(18,0,0,0),VerticalAlignment=VerticalAlignment.Center};
 headerText.Children.Add(LibraryText("Module Library",32,LibraryInk,true));
 // Both counts come from the sorted list once, when the page is built.
 TextBlock availability=LibraryText($"{modules.Length} modules   /   {modules.Count(item=>IsInstalled(item.Id))} installed",11,LibraryMuted);
 availability.Margin=new(0,4,0,0);availability.FontFamily=new("Cascadia Mono, Consolas");
 headerText.Children.Add(availability);
 header.Children.Add(headerText);
 DockPanel.SetDock(header,Dock.Top);layout.Children.Add(header);
 StackPanel controlFrame=new(){Margin=new(16,0,16,9)};
 DockPanel searchRow=new();
 StackPanel controls=new(){Orientation=Orientation.Horizontal};
 AddButton(controls,"Import Module…",ImportModule);
 DockPanel.SetDock(controls,Dock.Right);searchRow.Children.Add(controls);
 // Starting from libraryQuery lets a rebuilt page keep the user's query.
 TextBox search=new(){Text=libraryQuery,Height=31,Margin=new(0,4,10,4),Padding=new(8,5,8,4),ToolTip="Search modules",Tag="Search modules"};
 Grid searchFrame=new();searchFrame.Children.Add(search);
 TextBlock hint=LibraryText("Search modules",12,LibraryMuted);
 // The hint sits over the TextBox and ignores hit testing so clicks reach the box; it shows only
 // while the box is empty.
 hint.Margin=new(9,4,0,4);hint.VerticalAlignment=VerticalAlignment.Center;hint.IsHitTestVisible=false;
 hint.Visibility=search.Text.Length==0?Visibility.Visible:Visibility.Collapsed;
 searchFrame.Children.Add(hint);
 AutomationProperties.SetName(search,"Search modules");searchRow.Children.Add(searchFrame);
 controlFrame.Children.Add(searchRow);
 WrapPanel cards=new(){Margin=new(16,6,6,15)};
 ScrollViewer gridScroll=new(){Content=cards,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
 StackPanel details=new(){Margin=new(15)};ScrollViewer inspectorScroll=new(){Content=details,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
 // A type-keyed resource makes the LibraryScrollBar style implicit for every ScrollBar inside
 // shell; FindResource throws when the key cannot be found.
 shell.Resources.Add(typeof(ScrollBar),Application.Current.FindResource("LibraryScrollBar"));
 WrapPanel filterRow=new();Dictionary<string,Button> filterButtons=new();
 // The active filter and the tile shown in the inspector, kept while the page lives.
 string activeFilter="All";ModuleManifest? chosen=null;
 foreach(var filter in new[]{"All","Installed","Reading","Audio","Design","Workflow","Files","Utilities"})
 {
  // Each button captures its own filter string through the foreach variable.
  Button choice=AddButton(filterRow,filter,()=>SelectFilter(filter));
  choice.Padding=new(9,4,9,4);choice.Margin=new(0,3,5,0);filterButtons.Add(filter,choice);
 }
 controlFrame.Children.Add(filterRow);
 DockPanel.SetDock(controlFrame,Dock.Top);layout.Children.Add(controlFrame);
 layout.Children.Add(gridScroll);
 shell.Children.Add(layout);
 Border inspector=new(){Background=ColorBrush(LibraryBand),Child=inspectorScroll,
  BorderBrush=ColorBrush(LibraryLine),BorderThickness=new(1,0,0,0)};
 Grid.SetColumn(inspector,1);shell.Children.Add(inspector);scroll.Content=shell;
 // The query is stored before RenderCards so later rebuilds of the page see the same text.
 search.TextChanged+=(_,_)=>{libraryQuery=search.Text;hint.Visibility=search.Text.Length==0?Visibility.Visible:Visibility.Collapsed;RenderCards();};
 gridScroll.ScrollChanged+=(_,_)=>WireLibraryWheel(gridScroll);
 RenderCards();
 // Tiles that match the query and the filter; the chosen one fills the inspector.
 void RenderCards()
 {
  cards.Children.Clear();details.Children.Clear();
  foreach(var item in modules.Where(item=>item.Title.Contains(libraryQuery,StringComparison.CurrentCultureIgnoreCase)&&
   (activeFilter=="All"||(activeFilter=="Installed"?IsInstalled(item.Id):ArtCategory(item.Id)==activeFilter))))
   cards.Children.Add(Tile(item,item.Id==chosen?.Id,()=>{chosen=item;RenderCards();}));
  if(chosen!=null)LibraryDetails(details,chosen);
 }
 void SelectFilter(string filter)
 {
  activeFilter=filter;
  foreach(var (name,button) in filterButtons)button.Background=ColorBrush(name==filter?LibraryRaised:LibrarySurface);
  RenderCards();
 }
}
Button Tile(ModuleManifest item,bool selected,Action action)
{
 StackPanel stack=new();
 // UniformToFill crops the art; the 82-high border with ClipToBounds keeps the overflow hidden.
 Image image=ArtImage(item.Id,Stretch.UniformToFill);image.Height=82;
 stack.Children.Add(new Border{Height=82,Child=image,ClipToBounds=true});
 StackPanel copy=new(){Margin=new(9,6,9,7)};
 // No wrapping plus ellipsis keeps each tile to a single title line.
 TextBlock title=LibraryText(item.Title,13,LibraryInk,true);title.TextWrapping=TextWrapping.NoWrap;title.TextTrimming=TextTrimming.CharacterEllipsis;
 copy.Children.Add(title);
 // An installed module reads like "Audio  /  Installed", coloured with its accent.
 copy.Children.Add(LibraryText(IsInstalled(item.Id)?$"{ArtCategory(item.Id)}  /  Installed":ArtCategory(item.Id),10,ArtAccent(item.Id)));
 stack.Children.Add(copy);
 Button button=new(){Content=stack,Padding=new(0),Margin=new(0,0,10,10),Background=ColorBrush(selected?LibraryRaised:LibrarySurface),
  BorderBrush=ColorBrush(selected?LibraryViolet:LibraryLine),HorizontalContentAlignment=HorizontalAlignment.Stretch};
 AutomationProperties.SetName(button,item.Title);button.Click+=(_,_)=>action();return button;
}
void LibraryDetails(Panel details,ModuleManifest item)
{
 Image image=ArtImage(item.Id,Stretch.UniformToFill);image.Height=106;
 details.Children.Add(new Border{Height=106,Child=image,ClipToBounds=true,BorderBrush=ColorBrush(LibraryLine),BorderThickness=new(1)});
 TextBlock category=LibraryText(ArtCategory(item.Id),11,ArtAccent(item.Id),true);
 category.Margin=new(0,13,0,4);details.Children.Add(category);
 details.Children.Add(LibraryText(item.Title,22,LibraryInk,true));
 TextBlock description=LibraryText(item.Description,13,LibraryMuted);description.Margin=new(0,6,0,10);details.Children.Add(description);
 // The installed record is read once; the buttons below act on the state at render time, so the
 // panel must be rebuilt to reflect an install or removal.
 var installed=modules.Installed(item.Id);
 details.Children.Add(LibraryText(installed==null?$"Available {item.Version}":$"Installed {installed.Version}",11,
  installed==null?LibraryMuted:LibraryGreen));
 Button primary=AddButton(details,installed==null?"Install "+item.Title:"Open "+item.Title,()=>
 {if(installed==null)ApproveInstall(packages[item.Id]);else OpenTool(item.Id);});
 primary.Background=ColorBrush(LibraryViolet);primary.Foreground=ColorBrush(LibraryCanvas);primary.Margin=new(0,9,0,5);
 if(installed!=null)
 {
  WrapPanel actions=new();
  details.Children.Add(actions);
  // System.Version compares each component numerically, so "1.10.0" outranks "1.9.2" where a
  // string comparison would not; the update button appears only for a strictly newer manifest.
  // Version.Parse throws on strings that are not dotted numbers.
  if(Version.Parse(item.Version)>Version.Parse(installed.Version))
   AddButton(actions,$"Update to {item.Version}",()=>ApproveInstall(packages[item.Id]));
  AddButton(actions,"Uninstall",()=>Uninstall(item));
  // Roll Back is offered only when modules.CanRollback reports it for this id.
  if(modules.CanRollback(item.Id))AddButton(actions,"Roll Back",()=>Protect(()=>
  {
   // Rollback is refused while operation or clickTimer is set; the exception is raised inside
   // Protect.
   if(operation!=null||clickTimer!=null)
    throw new InvalidOperationException("Finish or cancel the current operation before rolling back.");
   modules.Rollback(item.Id);
   // ShowCatalog redraws the page so versions and buttons match the rolled-back module.
   ShowCatalog();
  }));
 }
 LibraryRule(details,"Try it");
 details.Children.Add(LibraryText(item.Example,12,LibraryMuted));
 LibraryRule(details,"Permissions");
 // One line per capability; an empty list leaves the Permissions heading with nothing under it.
 foreach(string permission in item.Capabilities)
  {TextBlock bullet=LibraryText(permission,11,LibraryMuted);bullet.Margin=new(0,0,0,4);details.Children.Add(bullet);}
 details.Children.Add(LibraryText($"Requires Toolbox {item.MinimumHost} or later",10,LibraryMuted));
}
/// <summary>
/// Adds a one-unit separator and then a bold heading to the given panel.
/// </summary>
static void LibraryRule(Panel details,string title)
{
 details.Children.Add(new Border{Height=1,Background=ColorBrush(LibraryLine),Margin=new(0,10,0,9)});
 TextBlock rule=LibraryText(title,12,LibraryInk,true);
 rule.Margin=new(0,0,0,6);details.Children.Add(rule);
}
/// <summary>
/// Wrapping is on by default and callers such as Tile switch it off; bold maps to SemiBold.
/// </summary>
static TextBlock LibraryText(string text,double size,string color,bool bold=false)=>new()
{Text=text,FontSize=size,Foreground=ColorBrush(color),TextWrapping=TextWrapping.Wrap,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal};
}

/*
 * Builds pieces of the patent window's interface: the record header used both in the side drawer
 * and on the full details page, a two-column split of an overview panel, and a window for managing
 * the main table's columns. The header works out billing for today from the ledger settings and
 * connects its buttons to the query, payment, receipt, decision, edit and restore handlers. The
 * column manager edits a draft copied from the table's columns. Checkboxes, presets and the move
 * buttons change only that draft, and the table itself changes only when the draft is saved. Only
 * one manager window is open at a time, and the _columnManager field tracks it.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;

namespace PatentRuntime {
public static partial class ProgramCore {
    public sealed partial class PatentWindow : Window {
        /// <summary>
        /// When full is false the header is the compact drawer version: it gets pin, expand and
        /// close icons and uses smaller fonts and heights.
        /// </summary>
        FrameworkElement RecordHeader(PatentRecord p, bool full) {
            var wrap=new StackPanel{Margin=new Thickness(0,0,0,8)};
            var top=new DockPanel{LastChildFill=true}; wrap.Children.Add(top);
            // The icon strip is docked right and added before the title, because with
            // LastChildFill the title, as the last child, takes whatever width is left.
            if(!full){var icons=new StackPanel{Orientation=Orientation.Horizontal};DockPanel.SetDock(icons,Dock.Right);top.Children.Add(icons);
                icons.Children.Add(DetailIcon("pin",_drawerPinned?"取消固定":"固定详情",(s,e)=>ToggleDrawerPin()));
                icons.Children.Add(DetailIcon("expand","打开完整详情",(s,e)=>ShowFullDetails()));icons.Children.Add(DetailIcon("close","收起详情",(s,e)=>ShowDetail(false)));}
            // The title wraps, but MaxHeight (60 or 46) caps it at a few lines and cuts it with an
            // ellipsis. The tooltip still shows the whole text.
            var title=Txt(Empty(p.Title),full?20:16,true,"Fg");title.TextWrapping=TextWrapping.Wrap;title.TextTrimming=TextTrimming.CharacterEllipsis;title.MaxHeight=full?60:46;title.ToolTip=p.Title;top.Children.Add(title);
            var subtitle=new DockPanel{Margin=new Thickness(0,5,0,8)};
            var copy=UiButton("",()=>Clipboard.SetText(p.ApplicationNumber),false);copy.Content=UiIcon("copy",15,null);copy.Width=28;copy.MinWidth=0;copy.Height=28;copy.Padding=new Thickness(4);copy.BorderThickness=new Thickness(0);copy.Background=Brushes.Transparent;copy.ToolTip="复制申请号";
            // The copy button is added before the number text for the same reason: the text fills
            // the space to the left of the docked button.
            DockPanel.SetDock(copy,Dock.Right);subtitle.Children.Add(copy);subtitle.Children.Add(CopyText(p.ApplicationNumber+" · "+Empty(p.PatentType)));wrap.Children.Add(subtitle);
            // Billing is evaluated against DateTime.Today each time the header is built, so the
            // status, days and amounts match the day it was drawn.
            var billing=PatentBilling.Evaluate(p,DateTime.Today,_ledger.Settings);
            var risk=billing.Risk;var status=Txt(billing.Status,13,true,"Fg");status.TextWrapping=TextWrapping.Wrap;wrap.Children.Add(status);
            // The "（预计）" marker is added only when the risk's Basis is exactly "predicted".
            wrap.Children.Add(CopyText("截止 "+DateText(risk.DueDate)+(risk.Basis=="predicted"?"（预计）":"")+" · "+DaysDescription(risk.DaysRemaining)));
            var amounts=new System.Windows.Controls.Primitives.UniformGrid{Columns=3,Margin=new Thickness(0,8,0,8)};
            foreach(var item in new[]{new KeyValuePair<string,string>("年费",Money(billing.Annual)),new KeyValuePair<string,string>("滞纳金",Money(billing.Penalty)),new KeyValuePair<string,string>("合计",Money(billing.Total))}){
                // A Viewbox with DownOnly shrinks a long amount to fit the fixed height (26 or 22)
                // and never enlarges a short one.
                var cell=new StackPanel();cell.Children.Add(Txt(item.Key,11.5,false,"Muted"));var valueText=Txt(item.Value,full?18:14,true,"Fg");cell.Children.Add(new Viewbox{Child=valueText,Stretch=Stretch.Uniform,StretchDirection=StretchDirection.DownOnly,Height=full?26:22,HorizontalAlignment=HorizontalAlignment.Left});amounts.Children.Add(cell);
            }
            wrap.Children.Add(amounts);
            var actions=new StackPanel{Orientation=Orientation.Horizontal};wrap.Children.Add(actions);
            // The button is disabled when _coordinator is null. It queries the office for this one
            // application number.
            var check=UiButton("核查官网",async()=>await StartQueryAsync(OfficialQueryMode.All,new[]{p.ApplicationNumber},true,false,null),false);check.IsEnabled=_coordinator!=null;actions.Children.Add(check);
            actions.Children.Add(UiButton("登记缴费",()=>UseRecord(p,AddManualPayment),false));
            // The button's own action is empty. A new context menu is built on each click, and it
            // shares the window's Resources so it gets the same styles.
            var more=UiButton("更多",()=>{},false);more.Content=IconLabel("更多","down");more.Click+=delegate{
                var menu=new ContextMenu{Resources=Resources,PlacementTarget=more,Placement=PlacementMode.Bottom};
                AddMenu(menu,"关联票据",()=>UseRecord(p,AddReceipt));AddMenu(menu,"续费决定",()=>UseRecord(p,AddDecision));
                menu.Items.Add(new Separator());AddMenu(menu,"编辑资料",()=>UseRecord(p,EditPatent));AddMenu(menu,"恢复官网资料",()=>RestoreOfficialMetadata(p));menu.IsOpen=true;};actions.Children.Add(more);
            // The warning appears only when LegalStatus is non-blank and contains "终止".
            if(!string.IsNullOrWhiteSpace(p.LegalStatus)&&p.LegalStatus.Contains("终止")){var note=Txt("法律状态为“"+p.LegalStatus+"”。法律状态、费用记录与续费决定需分别复核。",12,false,"Warning");note.TextWrapping=TextWrapping.Wrap;note.Margin=new Thickness(0,8,0,0);wrap.Children.Add(note);}return wrap;
        }
        FrameworkElement FullDetailPage(PatentRecord p) {var grid=new DockPanel{Margin=new Thickness(24,20,24,20)};var header=RecordHeader(p,true);DockPanel.SetDock(header,Dock.Top);grid.Children.Add(header);grid.Children.Add(BuildDetailTabs(p,true));return grid;}
        /// <summary>
        /// The record's tabs below its header: an overview of the basic data beside the fee and
        /// verification lines, the fee records with the official penalty tiers, the receipts,
        /// the renewal decisions and the field change history. The drawer packs the overview into
        /// DenseOverview's compact grid, and the full page splits it into basic and fee columns
        /// with TwoColumnOverview. The chosen tab is kept in _detailTab, so a redraw for another
        /// record stays on it.
        /// </summary>
        FrameworkElement BuildDetailTabs(PatentRecord p, bool full) {
            var tabs=new TabControl{BorderThickness=new Thickness(0),Background=Brushes.Transparent,Margin=new Thickness(0,4,0,0)};
            Action<string,UIElement> addTab=(label,content)=>{var tab=new TabItem{Header=label,Content=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Padding=new Thickness(0,10,full?12:4,0)}};tab.SetResourceReference(ForegroundProperty,"Fg");tab.SetResourceReference(BackgroundProperty,"Input");tabs.Items.Add(tab);};
            Func<DateTime?,string> localTime=t=>t.HasValue?t.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"):"";
            var billing=PatentBilling.Evaluate(p,DateTime.Today,_ledger.Settings);var risk=billing.Risk;
            // Each line's Tag is its label; TwoColumnOverview moves the fee labels to the right.
            var overview=new StackPanel();
            AddDetailLine(overview,"申请号",p.ApplicationNumber);AddDetailLine(overview,"专利类型",p.PatentType);AddDetailLine(overview,"当前权利人",p.Owner);AddDetailLine(overview,"申请人",p.Applicant);AddDetailLine(overview,"发明人",p.Inventors);
            AddDetailLine(overview,"申请日",DateText(p.ApplicationDate));AddDetailLine(overview,"授权日",DateText(p.GrantDate));AddDetailLine(overview,"法律状态",p.LegalStatus);AddDetailLine(overview,"案件状态",p.CaseStatus);
            if(!string.IsNullOrWhiteSpace(p.Agency))AddDetailLine(overview,"代理机构",p.Agency);if(!string.IsNullOrWhiteSpace(p.Notes))AddDetailLine(overview,"备注",p.Notes);
            AddDetailLine(overview,"本期缴费",billing.Status);AddDetailLine(overview,"下次截止日",risk.DueDate.HasValue?DateText(risk.DueDate)+(risk.Basis=="predicted"?"（预计）":""):"");
            AddDetailLine(overview,"应缴年费",Money(billing.Annual));AddDetailLine(overview,"当前滞纳金",Money(billing.Penalty));AddDetailLine(overview,"应缴合计",Money(billing.Total));AddDetailLine(overview,"剩余/超期",DaysDescription(risk.DaysRemaining));
            AddDetailLine(overview,"费用依据",DueSource(risk)+"；滞纳金："+billing.PenaltyBasis);AddDetailLine(overview,"资料状态",PatentMetadata.Status(p));AddDetailLine(overview,"资料核实",localTime(p.BasicInfoVerifiedAtUtc));
            AddDetailLine(overview,"费用核实",localTime(p.LastVerifiedAtUtc)+(string.IsNullOrWhiteSpace(p.LastQueryError)?"":"；最近查询未完成："+p.LastQueryError));
            addTab("概览",full?TwoColumnOverview(overview):DenseOverview(overview,false));
            // Fees: the saved official summary first, then every fee newest year first, then the
            // official penalty tiers in date order.
            var fees=new StackPanel();
            if(p.LastVerifiedAtUtc.HasValue){var summary=Txt(FormatSavedOfficialSummary(p),12,false,"Muted");summary.TextWrapping=TextWrapping.Wrap;summary.Margin=new Thickness(0,0,0,10);fees.Children.Add(summary);}
            foreach(var f in (p.Fees??new List<FeeRecord>()).Where(f=>f!=null).OrderByDescending(f=>f.YearNo).ThenByDescending(f=>f.PaymentDate??f.DueDate))
                AddDetailLine(fees,f.YearNo>0?"第 "+f.YearNo+" 年":"年度待核实",FeeKind(f.Kind)+" · "+Money(PatentBilling.Known(f)?(decimal?)f.Amount:null)+(f.DueDate.HasValue?" · 截止 "+DateText(f.DueDate):"")+(f.PaymentDate.HasValue?" · 缴费 "+DateText(f.PaymentDate):"")+(f.IsHistorical?" · 历史记录":""));
            var tiers=(p.OfficialPenaltyTiers??new List<CnipaPenaltyTier>()).Where(t=>t!=null).OrderBy(t=>t.PeriodStart).ToList();
            if(tiers.Count>0){var heading=Txt("官网滞纳金缴费区间（按缴费日期选用一档，不相加）",12.5,true,"Fg");heading.Margin=new Thickness(0,12,0,6);fees.Children.Add(heading);
                foreach(var t in tiers){var line=Txt(FormatPenaltyTier(t,DateTime.Today),12,false,"Fg");line.TextWrapping=TextWrapping.Wrap;line.Margin=new Thickness(0,2,0,2);fees.Children.Add(line);}}
            if(fees.Children.Count==0)fees.Children.Add(Txt("暂无费用记录，可核查官网或登记缴费。",12,false,"Muted"));
            addTab("费用记录",fees);
            // Receipts: each with open, locate and edit; the add button goes through UseRecord so
            // it acts on this record.
            var receipts=new StackPanel();
            foreach(var r in (p.Receipts??new List<ReceiptRecord>()).OrderByDescending(r=>r.YearNo)){var receipt=r;var item=new StackPanel{Margin=new Thickness(0,0,0,12)};
                var caption=Txt((r.YearNo>0?"第 "+r.YearNo+" 年":"年度待核实")+" · 票据号 "+Empty(r.ReceiptNumber)+" · 开票 "+(r.IssuedAt.HasValue?DateText(r.IssuedAt):"待核实"),12.5,true,"Fg");caption.TextWrapping=TextWrapping.Wrap;item.Children.Add(caption);item.Children.Add(CopyText(r.LocalPath));
                if(!string.IsNullOrWhiteSpace(r.Notes)){var notes=Txt(r.Notes,12,false,"Muted");notes.TextWrapping=TextWrapping.Wrap;item.Children.Add(notes);}
                var buttons=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,6,0,0)};
                foreach(var action in new[]{new KeyValuePair<string,Action>("打开",()=>OpenReceipt(receipt)),new KeyValuePair<string,Action>("定位文件",()=>LocateReceipt(receipt)),new KeyValuePair<string,Action>("编辑",()=>EditReceipt(p,receipt))}){var b=UiButton(action.Key,action.Value,false);b.Height=30;b.MinWidth=0;buttons.Children.Add(b);}
                item.Children.Add(buttons);receipts.Children.Add(item);}
            if(receipts.Children.Count==0)receipts.Children.Add(Txt("暂无关联票据。",12,false,"Muted"));
            var attach=UiButton("关联票据",()=>UseRecord(p,AddReceipt),false);attach.HorizontalAlignment=HorizontalAlignment.Left;attach.Margin=new Thickness(0,8,0,0);receipts.Children.Add(attach);
            addTab("票据",receipts);
            // Decisions, newest first, with the same labels as the table's decision column.
            var decisions=new StackPanel();
            foreach(var d in (p.Decisions??new List<DecisionRecord>()).OrderByDescending(d=>d.DecidedAtUtc))
                AddDetailLine(decisions,d.DecidedAtUtc.ToLocalTime().ToString("yyyy-MM-dd"),(d.Decision=="continue"?"继续维持":d.Decision=="stop"?"不再续费":"暂未决定")+(string.IsNullOrWhiteSpace(d.DecidedBy)?"":" · 决定人 "+d.DecidedBy)+(string.IsNullOrWhiteSpace(d.Reason)?"":" · "+d.Reason)+(string.IsNullOrWhiteSpace(d.ApprovalFilePath)?"":" · 审批文件 "+d.ApprovalFilePath));
            if(decisions.Children.Count==0)decisions.Children.Add(Txt("暂无续费决定。",12,false,"Muted"));
            var decide=UiButton("记录续费决定",()=>UseRecord(p,AddDecision),false);decide.HorizontalAlignment=HorizontalAlignment.Left;decide.Margin=new Thickness(0,8,0,0);decisions.Children.Add(decide);
            addTab("续费决定",decisions);
            // Field changes, the newest 50.
            var changes=new StackPanel();
            foreach(var c in (p.Changes??new List<PatentChange>()).Where(c=>c!=null).OrderByDescending(c=>c.AtUtc).Take(50))
                AddDetailLine(changes,c.AtUtc.ToLocalTime().ToString("yyyy-MM-dd"),c.Field+"：「"+c.Before+"」→「"+c.After+"」 · "+(c.Source=="official"?"官网":c.Source=="manual"?"人工":Empty(c.Source)));
            if(changes.Children.Count==0)changes.Children.Add(Txt("暂无资料变更记录。",12,false,"Muted"));
            addTab("资料变更",changes);
            tabs.SelectedIndex=Math.Min(_detailTab,tabs.Items.Count-1);
            // Only the tab control's own selection counts; inner selectors raise the same event.
            tabs.SelectionChanged+=(s,e)=>{if(e.Source==tabs&&tabs.SelectedIndex>=0)_detailTab=tabs.SelectedIndex;};
            return tabs;
        }
        /// <summary>
        /// The days to the due date in words: unknown without a due date, "今日截止" on the day,
        /// and a negative count as days overdue, e.g. -3 gives "已超期 3 天".
        /// </summary>
        static string DaysDescription(int? days){if(!days.HasValue)return "剩余天数待核实";if(days.Value<0)return "已超期 "+(-days.Value)+" 天";return days.Value==0?"今日截止":"剩余 "+days.Value+" 天";}
        /// <summary>
        /// Children whose Tag is one of feeTags move to the right column. All others, including
        /// untagged elements and non-FrameworkElements, go to the left. The children are copied to
        /// an array and the original is cleared first, because an element can have only one parent.
        /// </summary>
        static FrameworkElement TwoColumnOverview(StackPanel original){
            var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(24)});grid.ColumnDefinitions.Add(new ColumnDefinition());
            var basics=new StackPanel();var fee=new StackPanel();grid.Children.Add(basics);Grid.SetColumn(fee,2);grid.Children.Add(fee);
            basics.Children.Add(Txt("基础资料",14,true,"Fg"));fee.Children.Add(Txt("费用与核实",14,true,"Fg"));
            var feeTags=new[]{"本期缴费","下次截止日","应缴年费","当前滞纳金","应缴合计","剩余/超期","费用依据","资料状态","资料核实","费用核实"};
            var children=original.Children.Cast<UIElement>().ToArray();original.Children.Clear();
            foreach(var child in children) {var element=child as FrameworkElement;(element!=null&&feeTags.Contains(element.Tag as string)?fee:basics).Children.Add(child);}return grid;
        }
        Window CreateColumnManager() {
            // Each draft entry copies a column's key, header, visibility and DisplayIndex. Width
            // uses ActualWidth when it is at least 65, and the declared Width otherwise. For
            // example, a column showing 40 px with Width 120 keeps 120.
            var window=AuxiliaryWindow("管理表格列",760,600);var draft=_table.Columns.Select(c=>new ColumnDraft{Key=c.SortMemberPath,Label=Convert.ToString(c.Header),Visible=c.Visibility==Visibility.Visible,Width=c.ActualWidth>=65?c.ActualWidth:c.Width.Value,Order=c.DisplayIndex}).ToList();
            var root=new DockPanel{Margin=new Thickness(20)};window.Content=root;var tip=Txt("选择显示字段与排列顺序",12,false,"Muted");DockPanel.SetDock(tip,Dock.Top);root.Children.Add(tip);
            var view=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,14,0,12)};DockPanel.SetDock(view,Dock.Top);root.Children.Add(view);
            var footer=new DockPanel{Margin=new Thickness(0,14,0,0)};DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
            var footButtons=new StackPanel{Orientation=Orientation.Horizontal};DockPanel.SetDock(footButtons,Dock.Right);footer.Children.Add(footButtons);var count=Txt("",12,false,"Muted");count.VerticalAlignment=VerticalAlignment.Center;footer.Children.Add(count);
            var body=new Grid();body.ColumnDefinitions.Add(new ColumnDefinition());body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(24)});body.ColumnDefinitions.Add(new ColumnDefinition());root.Children.Add(body);
            var left=new DockPanel();body.Children.Add(left);var search=new TextBox{Height=34,Margin=new Thickness(0,0,0,10),ToolTip="搜索列名称",Padding=new Thickness(10,0,10,0),VerticalContentAlignment=VerticalAlignment.Center};StyleInput(search);DockPanel.SetDock(search,Dock.Top);left.Children.Add(search);
            var choices=new StackPanel();left.Children.Add(new ScrollViewer{Content=choices,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
            var right=new DockPanel();Grid.SetColumn(right,2);body.Children.Add(right);var rt=Txt("显示顺序 · 可在主表拖动列宽",12,false,"Muted");rt.Margin=new Thickness(0,0,0,10);DockPanel.SetDock(rt,Dock.Top);right.Children.Add(rt);
            var moveButtons=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,10,0,0)};DockPanel.SetDock(moveButtons,Dock.Bottom);right.Children.Add(moveButtons);
            var order=new ListBox{BorderThickness=new Thickness(1),Padding=new Thickness(5)};order.SetResourceReference(BackgroundProperty,"Card");order.SetResourceReference(ForegroundProperty,"Fg");order.SetResourceReference(BorderBrushProperty,"Line");right.Children.Add(order);
            var itemStyle=new Style(typeof(ListBoxItem),Resources[typeof(ListBoxItem)] as Style);itemStyle.Setters.Add(new Setter(PaddingProperty,new Thickness(8)));order.ItemContainerStyle=itemStyle;
            // Refreshes the order list with the visible drafts sorted by Order, keeps the current
            // selection and updates the "selected / total" count.
            Action refreshOrder=null;refreshOrder=()=>{var selected=order.SelectedItem;order.ItemsSource=draft.Where(d=>d.Visible).OrderBy(d=>d.Order).ToList();order.SelectedItem=selected;count.Text="已选 "+draft.Count(d=>d.Visible)+" / "+draft.Count+" 列";};
            // Rebuilds the checkbox list from the draft. The trimmed search text filters labels as
            // a case-insensitive substring, and an empty term keeps every column. Groups with no
            // matches get no header.
            Action rebuild=null;rebuild=()=>{choices.Children.Clear();string term=search.Text.Trim();
                foreach(var group in new[]{"基本信息","期限与费用","管理信息"}){
                    var items=draft.Where(d=>ColumnGroup(d.Key)==group&&(term.Length==0||d.Label.IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0)).OrderBy(d=>d.Order).ToList();if(items.Count==0)continue;
                    var header=Txt(group,12,true,"Muted");header.Margin=new Thickness(0,10,0,6);choices.Children.Add(header);
                    foreach(var item in items){var local=item;
                    var cb=new CheckBox{Content=local.Label,IsChecked=local.Visible,Margin=new Thickness(0,2,0,2)};
                        // Ticking a box only changes the draft's Visible flag and refreshes the
                        // order list. The table stays untouched until it is saved.
                        cb.Checked+=delegate{local.Visible=true;refreshOrder();};cb.Unchecked+=delegate{local.Visible=false;refreshOrder();};choices.Children.Add(cb);}}
                refreshOrder();
            };
            // Walks the table's columns in collection order and numbers Order 0, 1, 2, and so on.
            // The sign of a default width marks standard visibility, and the width stored is its
            // absolute value. For example, -90 means hidden in the standard view with width 90,
            // and 110 means shown with width 110.
            Action<string> preset=name=>{var i=0;foreach(var column in _table.Columns){var d=draft.First(x=>x.Key==column.SortMemberPath);double w=_defaultWidths[d.Key];
                // "完整" shows every column, "标准" shows those with a positive default width, and
                // "精简" shows only the five listed keys.
                d.Visible=name=="完整"||(name=="标准"&&w>0)||(name=="精简"&&new[]{"Title","DueLabel","DaysLabel","TotalLabel","PaymentStatus"}.Contains(d.Key));d.Width=Math.Abs(w);d.Order=i++;}rebuild();};
            // "恢复推荐" applies the same preset as the standard view.
            foreach(var viewName in new[]{"精简","标准","完整"}){var name=viewName;view.Children.Add(UiButton(viewName+"视图",()=>preset(name),false));}view.Children.Add(UiButton("恢复推荐",()=>preset("标准"),false));
            // Swaps Order with the neighbouring visible column. For example, with visible orders
            // [0,3,5] and the column at order 3 moving up (d=-1), the selected column gets 0 and
            // the other gets 3. Hidden columns keep their Order, and a move past either end does
            // nothing.
            Action<int> move=null;move=d=>{var selected=order.SelectedItem as ColumnDraft;if(selected==null)return;var visible=draft.Where(x=>x.Visible).OrderBy(x=>x.Order).ToList();var i=visible.IndexOf(selected)+d;if(i<0||i>=visible.Count)return;var t=selected.Order;selected.Order=visible[i].Order;visible[i].Order=t;refreshOrder();order.SelectedItem=selected;};
            moveButtons.Children.Add(UiButton("上移",()=>move(-1),false));moveButtons.Children.Add(UiButton("下移",()=>move(1),false));
            footButtons.Children.Add(UiButton("取消",()=>window.Close(),false));
            // Saving with no visible column is refused, and the message is shown in the count text
            // instead.
            footButtons.Children.Add(UiButton("保存并应用",()=>{if(!draft.Any(d=>d.Visible)){count.Text="至少保留一列。";return;}
                // _applyingLayout stays raised while the columns are written and is cleared in
                // finally, even if a write throws. Frozen columns are reset to zero, and columns
                // are applied in ascending Order so their DisplayIndex values are set from left to
                // right.
                _applyingLayout=true;try{_table.FrozenColumnCount=0;foreach(var item in draft.OrderBy(d=>d.Order)){var column=_table.Columns.First(c=>c.SortMemberPath==item.Key);column.Width=new DataGridLength(item.Width);column.Visibility=item.Visible?Visibility.Visible:Visibility.Collapsed;column.DisplayIndex=item.Order;}}finally{_applyingLayout=false;}
                // Once the table is updated, the inline number is refreshed, a layout save is
                // scheduled and the window closes.
                UpdateInlineNumber();ScheduleLayoutSave();window.Close();},true));
            // Each keystroke in the search box rebuilds the list, and Escape closes the window.
            // The final rebuild fills the list for the first time.
            search.TextChanged+=delegate{rebuild();};window.PreviewKeyDown+=delegate(object sender,KeyEventArgs e){if(e.Key==Key.Escape)window.Close();};rebuild();return window;
        }
        /// <summary>
        /// Any key not in the first two lists, including unknown keys, falls into "管理信息".
        /// </summary>
        static string ColumnGroup(string key){if(new[]{"Title","ApplicationNumber","PatentType","Owner","Applicant","Inventors","LegalStatus","ApplicationDateLabel","GrantDateLabel"}.Contains(key))return "基本信息";if(new[]{"YearLabel","DueLabel","DaysLabel","AnnualLabel","PenaltyLabel","TotalLabel","PaymentStatus","LastPaymentLabel","LastPaidLabel"}.Contains(key))return "期限与费用";return "管理信息";}
        /// <summary>
        /// If the manager is already open it is only brought to the front. The Closed handler
        /// clears the field so that the next call creates a new window.
        /// </summary>
        void ShowColumnManager(){if(_columnManager!=null){_columnManager.Activate();return;}_columnManager=CreateColumnManager();_columnManager.Closed+=delegate{_columnManager=null;};_columnManager.Show();}

        /// <summary>
        /// One table column as the column manager edits it, applied back on save.
        /// </summary>
        sealed class ColumnDraft{public string Key{get;set;}public string Label{get;set;}public bool Visible{get;set;}public double Width{get;set;}public int Order{get;set;}public override string ToString(){return Label;}}
    }
}
}

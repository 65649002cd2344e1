/*
 * Loads remote text and settings into the window and handles navigation and layout for its panels.
 * FetchAppInfoAsync downloads JSON and hands each list of styled text pieces to RenderRichText,
 * which rebuilds a TextBlock on the UI queue. ReloadAllData_Click clears the cached manifests and
 * the combo boxes, then runs the manifest, app-info and user-centre fetches at the same time and
 * waits for all three. FetchAppConfigAsync sets the feature flags and messages that other code
 * reads, and sets isConfigLoaded whether or not it succeeds. Escape handling, the back button and
 * the responsive card grid share the same set of sub-page grids.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.Linq;using System.Net.Http;using System.Text;using System.Text.Json;using System.Threading.Tasks;using Windows.Storage;using Windows.Storage.Pickers;using Microsoft.UI;using Microsoft.UI.Xaml;using Microsoft.UI.Xaml.Controls;using Microsoft.UI.Xaml.Controls.Primitives;using Microsoft.UI.Xaml.Data;using Microsoft.UI.Xaml.Documents;using Microsoft.UI.Xaml.Media;using Microsoft.UI.Xaml.Navigation;using Microsoft.UI.Dispatching;using Microsoft.Web.WebView2.Core;using Windows.Graphics;using App1;
namespace RalvoRio
{
    public sealed partial class MainWindow:Window
    {
        /// <summary>
        /// Rebuilds the block from scratch on the dispatcher queue, so any thread may call it. Null
        /// or empty items leave it blank. Items with empty text are skipped, and a size of zero or
        /// less falls back to 14.
        /// </summary>
        private void RenderRichText(TextBlock targetTextBlock,List<RichTextItem>items){
            if(targetTextBlock==null)return;
            base.DispatcherQueue.TryEnqueue(delegate{
                targetTextBlock.Text="";
                targetTextBlock.Inlines.Clear();
                if(items==null||items.Count==0)return;
                foreach(RichTextItem item in items){
                    if(!string.IsNullOrEmpty(item.text)){
                        Run r=new Run{Text=item.text};
                        r.FontSize=item.size>0?item.size:14;
                        if(item.bold)r.FontWeight=Microsoft.UI.Text.FontWeights.Bold;
                        if(!string.IsNullOrEmpty(item.color)){
                            try{
                                // Colour parsing: "3366CC" becomes "#3366CC", then "#FF3366CC",
                                // giving A=255, R=51, G=102, B=204. Any other length, such as
                                // "#FFF", makes Substring throw. The catch then leaves the default
                                // foreground, and the run is still added.
                                string hex=item.color.StartsWith("#")?item.color:"#"+item.color;
                                if(hex.Length==7)hex="#FF"+hex.Substring(1);
                                Windows.UI.Color c=Microsoft.UI.ColorHelper.FromArgb(Convert.ToByte(hex.Substring(1,2),16),Convert.ToByte(hex.Substring(3,2),16),Convert.ToByte(hex.Substring(5,2),16),Convert.ToByte(hex.Substring(7,2),16));
                                r.Foreground=new SolidColorBrush(c);
                            }catch{}
                        }
                        targetTextBlock.Inlines.Add(r);
                    }
                }
            });
        }
        /// <summary>
        /// Touches controls directly before its first await, so it must start on the UI thread.
        /// Later updates go through the dispatcher queue.
        /// </summary>
        private async Task FetchAppInfoAsync(){
            if(AppUpdateLogRetryBtn!=null)AppUpdateLogRetryBtn.Visibility=Visibility.Collapsed;
            if(AboutInfoRetryBtn!=null)AboutInfoRetryBtn.Visibility=Visibility.Collapsed;
            if(AppUpdateLogText!=null){AppUpdateLogText.Text="";AppUpdateLogText.Inlines.Clear();}
            if(AboutInfoText!=null){AboutInfoText.Text="";AboutInfoText.Inlines.Clear();}
            if(AppUpdateLogRing!=null){AppUpdateLogRing.IsActive=true;AppUpdateLogRing.Visibility=Visibility.Visible;}
            if(AboutInfoRing!=null){AboutInfoRing.IsActive=true;AboutInfoRing.Visibility=Visibility.Visible;}
            try{
                // The tick count makes each request URL different, so an earlier response is not
                // reused.
                string url=$"https://www.navdata-portal.example/app_info.json?t={DateTime.Now.Ticks}";
                string json=await httpClient.GetStringAsync(url);
                AppInfoModel? info=JsonSerializer.Deserialize<AppInfoModel>(json,AppJsonSerializerContext.Default.AppInfoModel);
                // If the JSON deserializes to null, both blocks stay empty and no retry button or
                // failure text appears.
                if(info!=null){
                    if(AppUpdateLogText!=null)RenderRichText(AppUpdateLogText,info.app_update_log);
                    if(AboutInfoText!=null)RenderRichText(AboutInfoText,info.about_info);
                }
            }catch(Exception ex){
                base.DispatcherQueue.TryEnqueue(delegate{
                    if(AppUpdateLogText!=null)AppUpdateLogText.Text="加载失败";
                    if(AboutInfoText!=null)AboutInfoText.Text="加载失败";
                    if(AppUpdateLogRetryBtn!=null)AppUpdateLogRetryBtn.Visibility=Visibility.Visible;
                    if(AboutInfoRetryBtn!=null)AboutInfoRetryBtn.Visibility=Visibility.Visible;
                    AddLog("获取信息失败: "+ex.Message);
                });
            }finally{
                base.DispatcherQueue.TryEnqueue(delegate{
                    if(AppUpdateLogRing!=null){AppUpdateLogRing.IsActive=false;AppUpdateLogRing.Visibility=Visibility.Collapsed;}
                    if(AboutInfoRing!=null){AboutInfoRing.IsActive=false;AboutInfoRing.Visibility=Visibility.Collapsed;}
                });
            }
        }
        /// <summary>
        /// Each retry button reloads only its own WebView.
        /// </summary>
        private void WebRetryBtn_Click(object sender,RoutedEventArgs e){MyWebView.Reload();}
        private void ChartRetryBtn_Click(object sender,RoutedEventArgs e){ChartWebView.Reload();}
        private void MetarRetryBtn_Click(object sender,RoutedEventArgs e){MetarWebView.Reload();}
        private async void ReloadAllData_Click(object sender,RoutedEventArgs e)
        {
            // Disabling the button stops a second reload from starting while this one is still
            // awaiting.
            ReloadAllDataBtn.IsEnabled=false;
            ReloadAllDataRing.IsActive=true;
            ReloadAllDataRing.Visibility=Visibility.Visible;
            // 清空 manifest，强制重新拉取
            fenixManifest=null;pmdgManifest=null;iniManifest=null;fycycManifest=null;
            // 重置 UI 到加载状态
            if(FenixCycleCombo!=null){FenixCycleCombo.Items.Clear();FenixCycleCombo.PlaceholderText="正在加载...";}
            if(FenixV3CycleCombo!=null){FenixV3CycleCombo.Items.Clear();FenixV3CycleCombo.PlaceholderText="正在加载...";}
            if(PMDGCycleCombo!=null){PMDGCycleCombo.Items.Clear();PMDGCycleCombo.PlaceholderText="正在加载...";}
            if(IniCycleCombo!=null){IniCycleCombo.Items.Clear();IniCycleCombo.PlaceholderText="正在加载...";}
            if(BlueBirdCycleCombo!=null){BlueBirdCycleCombo.Items.Clear();BlueBirdCycleCombo.PlaceholderText="正在加载...";}
            if(FYCYCCycleCombo!=null){FYCYCCycleCombo.Items.Clear();FYCYCCycleCombo.PlaceholderText="正在加载...";}
            // The revision boxes are cleared with no placeholder text.
            if(FenixRevCombo!=null){FenixRevCombo.Items.Clear();FenixRevCombo.PlaceholderText="";}
            if(FenixV3RevCombo!=null){FenixV3RevCombo.Items.Clear();FenixV3RevCombo.PlaceholderText="";}
            if(PMDGRevCombo!=null){PMDGRevCombo.Items.Clear();PMDGRevCombo.PlaceholderText="";}
            if(IniRevCombo!=null){IniRevCombo.Items.Clear();IniRevCombo.PlaceholderText="";}
            if(BlueBirdRevCombo!=null){BlueBirdRevCombo.Items.Clear();BlueBirdRevCombo.PlaceholderText="";}
            if(FYCYCRevCombo!=null){FYCYCRevCombo.Items.Clear();FYCYCRevCombo.PlaceholderText="";}
            // 同时刷新所有数据
            await Task.WhenAll(
                FetchAllManifestsAsync(),
                FetchAppInfoAsync(),
                RefreshUserCenterAsync()
            );
            // Restores the button and shows the toast only after all three tasks have finished.
            ReloadAllDataRing.IsActive=false;
            ReloadAllDataRing.Visibility=Visibility.Collapsed;
            ReloadAllDataBtn.IsEnabled=true;
            ShowToast("刷新完成","所有数据已重新加载",InfoBarSeverity.Success);
        }
        /// <summary>
        /// Does nothing when either credential box is blank or whitespace. In that case the
        /// user-centre panel keeps whatever it showed before.
        /// </summary>
        private async Task RefreshUserCenterAsync(){
            string u=AppUsernameBox.Text;
            string p=AppPasswordBox.Password;
            if(string.IsNullOrWhiteSpace(u)||string.IsNullOrWhiteSpace(p))return;
            try{
                var loginContent=new FormUrlEncodedContent(new[]{new KeyValuePair<string,string>("username",u),new KeyValuePair<string,string>("password",p)});
                // The HTTP status is not checked. The body is parsed whatever the status, and a
                // null result, success=false or missing data returns without changing the panel.
                var response=await httpClient.PostAsync("https://www.navdata-portal.example/login-api.php",loginContent);
                string json=await response.Content.ReadAsStringAsync();
                var result=JsonSerializer.Deserialize<WpLoginResponse>(json,AppJsonSerializerContext.Default.WpLoginResponse);
                if(result==null||!result.success||result.data==null)return;
                base.DispatcherQueue.TryEnqueue(delegate{
                    var d=result.data;
                    UserNicknameText.Text=d.nickname??"未知用户";
                    string vipStr;
                    // vip_level is compared as a string. Only "0", "1" and "2" map to named tiers,
                    // and anything else, including null, gets the unknown label.
                    switch(d.vip_level){
                        case "0":vipStr="普通用户";break;
                        case "1":vipStr="黄金会员";break;
                        case "2":vipStr="钻石会员";break;
                        default:vipStr="未知身份";break;
                    }
                    UserVipText.Text="当前身份: "+vipStr;
                    // Trim removes the joining space when one name part is null or empty. If both
                    // are empty, fullName is "".
                    string fullName=(d.first_name+" "+d.last_name).Trim();
                    SetRow(UserFullNameRow,UserFullNameText,fullName);
                    SetRow(UserLevelRow,UserLevelText,d.level);
                    SetRow(UserVipExpRow,UserVipExpText,d.vip_exp_date);
                    SetRow(UserDescRow,UserDescText,d.description);
                    SetRow(UserLoginRow,UserLoginText,d.user_login);
                    SetRow(UserEmailRow,UserEmailText,d.user_email);
                    SetRow(UserRegDateRow,UserRegDateText,d.user_registered);
                    if(!string.IsNullOrWhiteSpace(d.custom_avatar)){
                        // An avatar string that is not a valid URI throws here. The catch keeps
                        // the current picture.
                        try{UserAvatar.ProfilePicture=new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(d.custom_avatar));}catch{}
                    }
                });
            }catch(Exception ex){
                base.DispatcherQueue.TryEnqueue(delegate{
                    AddLog("刷新用户中心失败: "+ex.Message);
                });
            }
        }
        private async Task FetchAppConfigAsync()
        {
            try
            {
                // The same tick-based query string as FetchAppInfoAsync, so each request URL is
                // unique.
                string url=$"{AppCfgUrl}?t={DateTime.Now.Ticks}";var json=await httpClient.GetStringAsync(url);
                using var doc=JsonDocument.Parse(json);
                // Each key is optional. A missing key leaves the matching field at its earlier
                // value.
                if(doc.RootElement.TryGetProperty("emap_status",out var statusProp))
                {
                    // Only the integer 1 disables the feature, and any other integer enables it. A
                    // non-numeric value throws into the catch below, and flags already set by that
                    // point are kept.
                    isEmapDisabled=statusProp.GetInt32()==1;
                }
                if(doc.RootElement.TryGetProperty("emap_msg",out var msgProp))
                {
                    // A JSON null message falls back to the default text.
                    emapDisableMsg=msgProp.GetString() ?? "功能已停用";
                }
                if(doc.RootElement.TryGetProperty("chart_status",out var chartStatusProp))
                {
                    isChartDisabled=chartStatusProp.GetInt32()==1;
                }
                if(doc.RootElement.TryGetProperty("chart_msg",out var chartMsgProp))
                {
                    chartDisableMsg=chartMsgProp.GetString() ?? "功能已停用";
                }
                isConfigLoaded=true;
            }
            catch(Exception ex)
            {
                // isConfigLoaded is set on both paths, so code waiting on it is never held up by a
                // failed request.
                isConfigLoaded=true; // Fallback to allow loading on error
                base.DispatcherQueue.TryEnqueue(delegate { AddLog("获取应用配置失败: "+ex.Message); });
            }
        }
        /// <summary>
        /// Only Escape is handled, in a fixed order: RestoreGrid first, then BackupManageGrid, then
        /// any sub-page grid. Each branch closes one layer and marks the key handled. When nothing
        /// matched, e.Handled stays false and the key keeps routing. The handlers are called with
        /// null sender and args, so they must not use either parameter.
        /// </summary>
        private void RootContent_KeyDown(object sender,Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e){if(e.Key!=Windows.System.VirtualKey.Escape) return;if(RestoreGrid!=null&&RestoreGrid.Visibility==Visibility.Visible){RestoreCancel_Click(null!,null!);e.Handled=true;return;}if(BackupManageGrid!=null&&BackupManageGrid.Visibility==Visibility.Visible){BackupManageBack_Click(null!,null!);e.Handled=true;return;}bool subFrameVisible=(FenixGrid!=null&&FenixGrid.Visibility==Visibility.Visible)||(FenixV3Grid!=null&&FenixV3Grid.Visibility==Visibility.Visible)||(PMDGGrid!=null&&PMDGGrid.Visibility==Visibility.Visible)||(IniGrid!=null&&IniGrid.Visibility==Visibility.Visible)||(AerosoftGrid!=null&&AerosoftGrid.Visibility==Visibility.Visible)||(AerosoftSelectGrid!=null&&AerosoftSelectGrid.Visibility==Visibility.Visible)||(AerosoftCrjGrid!=null&&AerosoftCrjGrid.Visibility==Visibility.Visible)||(FYCYCGrid!=null&&FYCYCGrid.Visibility==Visibility.Visible)||(CSSGrid!=null&&CSSGrid.Visibility==Visibility.Visible)||(IflyGrid!=null&&IflyGrid.Visibility==Visibility.Visible)||(TfdiGrid!=null&&TfdiGrid.Visibility==Visibility.Visible)||(FslGrid!=null&&FslGrid.Visibility==Visibility.Visible)||(FssGrid!=null&&FssGrid.Visibility==Visibility.Visible)||(BlueBirdGrid!=null&&BlueBirdGrid.Visibility==Visibility.Visible);if(subFrameVisible){BackToNavData_Click(null!,null!);e.Handled=true;}}
        /// <summary>
        /// Collapses all fourteen sub-page grids, shows NavDataGrid and selects the first top-level
        /// menu item tagged "NavData". If no item carries that tag, the selection is unchanged.
        /// </summary>
        private void BackToNavData_Click(object sender,RoutedEventArgs e){if(FenixGrid!=null)FenixGrid.Visibility=Visibility.Collapsed;if(FenixV3Grid!=null)FenixV3Grid.Visibility=Visibility.Collapsed;if(PMDGGrid!=null)PMDGGrid.Visibility=Visibility.Collapsed;if(IniGrid!=null)IniGrid.Visibility=Visibility.Collapsed;if(AerosoftGrid!=null)AerosoftGrid.Visibility=Visibility.Collapsed;if(AerosoftSelectGrid!=null)AerosoftSelectGrid.Visibility=Visibility.Collapsed;if(AerosoftCrjGrid!=null)AerosoftCrjGrid.Visibility=Visibility.Collapsed;if(FYCYCGrid!=null)FYCYCGrid.Visibility=Visibility.Collapsed;if(CSSGrid!=null)CSSGrid.Visibility=Visibility.Collapsed;if(IflyGrid!=null)IflyGrid.Visibility=Visibility.Collapsed;if(TfdiGrid!=null)TfdiGrid.Visibility=Visibility.Collapsed;if(FslGrid!=null)FslGrid.Visibility=Visibility.Collapsed;if(FssGrid!=null)FssGrid.Visibility=Visibility.Collapsed;if(BlueBirdGrid!=null)BlueBirdGrid.Visibility=Visibility.Collapsed;if(NavDataGrid!=null)NavDataGrid.Visibility=Visibility.Visible;foreach(NavigationViewItem item in NavView.MenuItems.OfType<NavigationViewItem>()){if(item.Tag?.ToString()=="NavData"){NavView.SelectedItem=item;break;}}}
        /// <summary>
        /// Columns follow the new width: above 900 gives 3, above 600 gives 2, and otherwise 1, so
        /// exactly 900 gives 2. Rows are ceil(12 / cols), which is 4, 6 or 12. Card i goes to row
        /// i/cols and column i%cols. With 3 columns, CSSCard at index 6 lands in row 2, column 0. A
        /// null card is skipped but keeps its slot, so the cards after it do not shift.
        /// </summary>
        private void NavDataGrid_SizeChanged(object sender,SizeChangedEventArgs e){if(NavDataItemsGrid==null)return;double w=e.NewSize.Width;int cols;if(w>900)cols=3;else if(w>600)cols=2;else cols=1;NavDataItemsGrid.ColumnDefinitions.Clear();for(int i=0;i<cols;i++)NavDataItemsGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});int rows=(int)Math.Ceiling(12.0/cols);NavDataItemsGrid.RowDefinitions.Clear();for(int i=0;i<rows;i++)NavDataItemsGrid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});FrameworkElement[]cards=new FrameworkElement[]{FenixCard,FenixV3Card,PMDGCard,IniCard,AerosoftCard,FYCYCCard,CSSCard,IflyCard,TfdiCard,FslCard,BlueBirdCard,FssCard};for(int i=0;i<cards.Length;i++){if(cards[i]!=null){Microsoft.UI.Xaml.Controls.Grid.SetRow(cards[i],i/cols);Microsoft.UI.Xaml.Controls.Grid.SetColumn(cards[i],i%cols);}}}
    }
}

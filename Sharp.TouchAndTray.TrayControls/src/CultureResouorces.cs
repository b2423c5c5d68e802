/*
 * Keeps the app's supported cultures and switches the display language for XAML bindings that read
 * the generated Properties.Resources strings. XAML binds through an ObjectDataProvider whose
 * object comes from GetResourceInstance. ChangeCulture sets the static Resources.Culture, then
 * refreshes that provider so bound controls read every string again. ResourceProvider finds the
 * provider lazily in the application resources under the key "ResourcesInstance" and caches it, so
 * ChangeCulture works only once that resource exists in the running application.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Sharp.TouchAndTray.TrayControls
{
    /// <summary>
    /// 言語対応データをバインディングする為のクラス
    /// 使用方法:
    /// 1.XAML上部で当アセンブリ参照 xmlns:普遍的な名前="clr-namespace:Sharp.TouchAndTray.TrayControls;assembly=TrayControls"
    /// 2.XAMLのResourceで当クラスをインスタンス化しキーを与える
    ///     (Resources.ResourcesInstanceは、Resources.Designer.csで定義されているクラスですので、当アセンブリを使用するアセンブリで同一名の
    ///      名前空間が必要です。)
    /// 3.キーを使用してBindingする。
    /// </summary>
    public class CultureResouorces
    {
        /// <summary>
        /// サポート言語リスト
        /// </summary>
        private static readonly List<CultureInfo> cultures;

        /// <summary>
        /// プロパイダ
        /// </summary>
        private static System.Windows.Data.ObjectDataProvider provider;

        /// <summary>
        /// 静的コンストラクタ
        /// </summary>
        static CultureResouorces()
        {
            // The list order is fixed here: ja-JP first, then en-US.
            cultures = new List<CultureInfo>();
            cultures.Add(CultureInfo.GetCultureInfo("ja-JP"));
            cultures.Add(CultureInfo.GetCultureInfo("en-US"));
        }

        /// <summary>
        /// サポート言語リスト
        /// </summary>
        public static IList<CultureInfo> Cultures
        {
            // Returns the shared list itself, so a caller that adds to it changes the supported
            // cultures for everyone.
            get { return cultures; }
        }

        /// <summary>
        /// 言語対応データを取得する為に　Resources.Resource.Designer.cs のインスタンスを返します。
        /// </summary>
        /// <returns></returns>
        public Properties.Resources GetResourceInstance()
        {
            return new Properties.Resources();
        }

        /// <summary>
        /// Bindingに渡すプロパイダのプロパティ
        /// </summary>
        public static System.Windows.Data.ObjectDataProvider ResourceProvider
        {
            get
            {
                // Only a found provider is cached; while Application.Current is null this returns
                // null and tries again on the next call.
                if (provider == null
                    && System.Windows.Application.Current != null)
                {
                    // FindResource throws if no resource has this key, and the cast throws if the
                    // resource is not an ObjectDataProvider.
                    provider =
                        (System.Windows.Data.ObjectDataProvider)System.Windows.Application.Current.FindResource("ResourcesInstance");
                }
                return provider;
            }
        }

        /// <summary>
        /// 言語切り替えメソッド
        /// </summary>
        /// <param name="culture"></param>
        public static void ChangeCulture(CultureInfo culture)
        {
            // Resources.Culture is static, so every string read after this uses the new culture.
            // The refresh below needs ResourceProvider to be non-null.
            Properties.Resources.Culture = culture;
            // プロパイダに通知する
            // こうすると、プロパイダをバインドしているコントロールは、バインディングによって
            // プロパイダ経由で Resources.Designer.cs で公開しているプロパティを再取得するので
            // 言語切り替えには影響が無い。
            // ただしこれだけだとStringFormatはよろしくない模様。
            ResourceProvider.Refresh();
        }
    }
}

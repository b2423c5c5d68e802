using System.Drawing;
using System.Drawing.Imaging;

namespace LorvoLor
{
    /// <summary>
    /// 処理結果を表す列挙型です。
    /// </summary>
    public enum Result
    {
        /// <summary>成功</summary>
        Success = 0,

        /// <summary>キャンセル</summary>
        Cancel,

        /// <summary>変換先のファイルに対し、参照権限が無いアクセス権を付与されています</summary>
        ReferenceProtected,

        /// <summary>変換先のファイルに対し、編集権限が無いアクセス権を付与されています</summary>
        EditProtected,

        /// <summary>権限エラー</summary>
        Protected,

        /// <summary>エラー</summary>
        Error
    }




    /// <summary>
    /// ドキュメントのタイプを示す列挙型です。
    /// </summary>
    public enum DocumentType
    {
        /// <summary>PDF</summary>
        type_PDF = 0,

        /// <summary>Word</summary>
        type_WORD = 1,

        /// <summary>Excel</summary>
        type_EXCEL = 2,

        /// <summary>Power Point</summary>
        type_PPT = 3,
    }




    /// <summary>
    /// 線の種類を表した列挙型です。
    /// </summary>
    public enum StrokLineType
    {
        /// <summary>不明</summary>
        Segment_Unknown = -1,

        /// <summary>曲線(円弧)</summary>
        Segment_Arc = 1,

        /// <summary>曲線(ベジェ）</summary>
        Segment_Bezier = 2,

        /// <summary>直線</summary>
        Segment_Line = 3,

        /// <summary>曲線(ポリベジェ）</summary>
        Segment_PolyBezier = 4,

        /// <summary>折れ線</summary>
        Segment_PolyLine = 5,

        /// <summary>曲線(2次ベジェポリベジェ）</summary>
        Segment_PolyQuadraticBezier = 6,

        /// <summary>曲線(2次ベジェ）</summary>
        Segment_QuadraticBezier = 7,
    }





    /// <summary>
    /// 画像の種類を表す列挙型です。
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>jpeg形式</summary>
        Jpg = 0,

        /// <summary>png形式</summary>
        Png = 1,

        /// <summary>ビットマップ形式</summary>
        Bmp = 2,
    }




    /// <summary>
    /// 画像のサイズ変更タイプを表す列挙型です。
    /// </summary>
    public enum OutputType
    {
        /// <summary>高さに従って比率を保ったまま</summary>
        Normal = 0,

        /// <summary>サムネイル</summary>
        Thumbnail,

        /// <summary>サイズを指定(アスペクト比を保ったまま)</summary>
        SizeFixed,

        /// <summary>サイズを指定(指定したサイズで強制);</summary>
        ForceFixed,
    }





    /// <summary>
    /// フォーム上での動作を指定する列挙型です.
    /// </summary>
    public enum PdfFormType
    {
        /// <summary>テキストフィールド</summary>
        TextField,
    }








    /// <summary>
    /// 画像挿入エラーの種類を表す列挙型です。
    /// </summary>
    public enum Error_InsertImage
    {
        /// <summary>成功</summary>
        Error_Success = 1,

        /// <summary>その他のエラー</summary>
        Error_Unknow = -1,

        /// <summary>PDF以外のファイルを指定した</summary>
        Error_UnSupportPDF = -2,
    }
}

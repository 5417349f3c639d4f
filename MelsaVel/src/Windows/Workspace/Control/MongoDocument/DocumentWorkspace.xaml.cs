/*
 * Keeps each JSON text in an AvalonEdit document with an accepted baseline and a draft flag, and
 * shows it in a wrapped editor with a custom gutter for line numbers and fold chevrons. Typing
 * marks the model as a draft and queues one background fold rebuild per burst of changes. Replace
 * loads text without marking a draft. The gutter reads the model's FoldingManager through its
 * Foldings property to draw chevrons and toggle folds. JsonHighlighting builds a cached colour
 * definition from a palette, and DocumentDetailRow turns a JSON object into row and column data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Utils;
using System.Text.Json;
using System.Windows.Threading;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control.MongoDocument;

internal sealed class DocumentCardModel
{
    /// <summary>
    /// Set only while Replace writes the document, so TextChanged neither flags a draft nor raises
    /// Edited for that write.
    /// </summary>
    private bool replacing;
    /// <summary>
    /// Coalesces a burst of text changes into a single queued UpdateFolds call; it is cleared just
    /// before that call runs.
    /// </summary>
    private bool foldsQueued;
    public string Ordinal { get; set; } = "";
 internal DocumentCardModel(int row,string text,RowInterface source,bool isNew)
 {
  // Clearing the undo stack stops undo from reverting the initial text to an empty document.
  Row=row;Source=source;IsNew=isNew;AcceptedText=text;Document=new TextDocument(text);Document.UndoStack.ClearAll();Foldings=new FoldingManager(Document);Document.TextChanged+=TextChanged;
 }
 internal event EventHandler? Edited;
 internal int Row{get;set;}
 internal RowInterface Source{get;set;}
 /// <summary>
 /// IsReadOnly is measured on AcceptedText, not the live document, so it changes only through
 /// Accept or Replace.
 /// </summary>
 internal bool IsNew{get;}internal TextDocument Document{get;}internal FoldingManager? Foldings{get;}internal string AcceptedText{get;private set;}internal bool HasDraft{get;private set;}internal bool IsReadOnly=>AcceptedText.Length>4000000;
 private void TextChanged(object?sender,EventArgs e)
 {if(replacing)return;HasDraft=true;if(!foldsQueued){foldsQueued=true;System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,new Action(()=>{foldsQueued=false;UpdateFolds();}));}Edited?.Invoke(this,EventArgs.Empty);}
 /// <summary>
 /// The document is left as it is, so the caller passes whatever text should become the new
 /// baseline.
 /// </summary>
 internal void Accept(string text){AcceptedText=text;HasDraft=false;}
 /// <summary>
 /// Skipping an identical assignment avoids a needless document rewrite; folds are rebuilt at once
 /// instead of through the queued path.
 /// </summary>
 internal void Replace(string text)
 {replacing=true;try{if(!string.Equals(Document.Text,text,StringComparison.Ordinal))Document.Text=text;Document.UndoStack.ClearAll();}finally{replacing=false;}AcceptedText=text;HasDraft=false;UpdateFolds();}
    /// <summary>
    /// The -1 tells the folding manager there is no parse error offset.
    /// </summary>
    internal void UpdateFolds() => Foldings?.UpdateFoldings(JsonFoldingStrategy.Create(Document), -1);
 /// <summary>
 /// Sections starting at offset 0 never fold here, so the outer brace of text that begins with it
 /// stays open; unfolding opens every section.
 /// </summary>
 internal void FoldAll(bool folded){if(Foldings==null)return;foreach(FoldingSection section in Foldings.AllFoldings)section.IsFolded=folded&&section.StartOffset>0;}
}

internal sealed class DocumentCardEditor:TextEditor
{
 internal DocumentCardEditor():base(new TextArea())
 {
  SetResourceReference(StyleProperty,typeof(TextEditor));Options.EnableEmailHyperlinks=false;Options.EnableHyperlinks=false;Options.IndentationSize=4;Options.ConvertTabsToSpaces=true;WordWrap=true;TextArea.TextView.DeferLongLineLayout=true;ShowLineNumbers=false;HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;VerticalScrollBarVisibility=ScrollBarVisibility.Auto;Background=Brushes.Transparent;BorderThickness=new Thickness(0);Padding=new Thickness(0,4,0,4);TextArea.TextView.TextHorizontalInset=0;UpdateFont();
 }
}

internal sealed class DocumentCardGutter:ICSharpCode.AvalonEdit.Editing.AbstractMargin
{
 private Typeface typeface=new("Consolas");
 /// <summary>
 /// Defaults until the first MeasureOverride replaces them with values from the control's font.
 /// </summary>
 private double emSize=12,numbersRight=32;
 private FoldingManager? foldings;
 internal Brush Numbers{get;set;}=Brushes.Gray;
 internal Brush RootChevron{get;set;}=Brushes.Orange;
 internal FoldingManager? Foldings{get=>foldings;set{foldings=value;InvalidateMeasure();InvalidateVisual();}}
 protected override Size MeasureOverride(Size availableSize)
 {
  // For example, 150 lines gives 3 digits, so the width of "999" plus 4, but at least 32. The
  // extra 34 holds the chevron column centred 17 past the numbers.
  typeface=this.CreateTypeface();emSize=(double)GetValue(TextBlock.FontSizeProperty);int digits=Math.Max(2,(Document?.LineCount??1).ToString(System.Globalization.CultureInfo.InvariantCulture).Length);double textWidth=TextFormatterFactory.CreateFormattedText(this,new string('9',digits),typeface,emSize,Numbers).Width;numbersRight=Math.Max(32,textWidth+4);return new Size(numbersRight+34,0);
 }
 protected override void OnRender(DrawingContext drawingContext)
 {
  // Nothing is drawn while the text view's visual lines are invalid.
  TextView? view=TextView;if(view==null||!view.VisualLinesValid)return;double chevronX=numbersRight+17;
  foreach(VisualLine visual in view.VisualLines)
  {
   // Only the first document line of each visual line is numbered, so wrapped rows get no number.
   // Y is shifted by the scroll offset into gutter coordinates.
   DocumentLine line=visual.FirstDocumentLine;var number=TextFormatterFactory.CreateFormattedText(this,line.LineNumber.ToString(System.Globalization.CultureInfo.CurrentCulture),typeface,emSize,Numbers);double y=visual.GetTextLineVisualYPosition(visual.TextLines[0],VisualYPosition.TextTop)-view.VerticalOffset;drawingContext.DrawText(number,new Point(numbersRight-number.Width,y));
   var section=FoldingOn(line);if(section==null)continue;double middle=visual.GetTextLineVisualYPosition(visual.TextLines[0],VisualYPosition.TextMiddle)-view.VerticalOffset;
   // The root fold gets RootChevron. Folded sections draw a right-pointing chevron and open ones a
   // down-pointing chevron, each 8 units across.
   var pen=new Pen(section.StartOffset==0?RootChevron:Numbers,1.3){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round};var path=new StreamGeometry();using(var context=path.Open()){if(section.IsFolded){context.BeginFigure(new Point(chevronX-2,middle-4),false,false);context.PolyLineTo(new[]{new Point(chevronX+2,middle),new Point(chevronX-2,middle+4)},true,false);}else{context.BeginFigure(new Point(chevronX-4,middle-2),false,false);context.PolyLineTo(new[]{new Point(chevronX,middle+2),new Point(chevronX+4,middle-2)},true,false);}}path.Freeze();drawingContext.DrawGeometry(null,pen,path);
  }
 }
 /// <summary>
 /// Takes the earliest fold starting anywhere on the line, its end offset included.
 /// </summary>
 private FoldingSection? FoldingOn(DocumentLine line)=>Foldings?.AllFoldings.Where(s=>s.StartOffset>=line.Offset&&s.StartOffset<=line.EndOffset).OrderBy(s=>s.StartOffset).FirstOrDefault();
 protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
 {
  // Clicking anywhere focuses the editor, but only clicks within 9 units of the chevron centre
  // toggle the fold on that row.
  base.OnMouseLeftButtonDown(e);if(TextView==null)return;if(TextView.GetService(typeof(TextArea))is TextArea area)area.Focus();e.Handled=true;var point=e.GetPosition(this);if(Math.Abs(point.X-(numbersRight+17))>9)return;var visual=TextView.GetVisualLineFromVisualTop(point.Y+TextView.VerticalOffset);var section=visual==null?null:FoldingOn(visual.FirstDocumentLine);if(section!=null)section.IsFolded=!section.IsFolded;
 }
 /// <summary>
 /// Moves the VisualLinesChanged handler to the new view so the gutter repaints on scroll and
 /// layout.
 /// </summary>
 protected override void OnTextViewChanged(TextView? oldTextView,TextView? newTextView)
 {if(oldTextView!=null)oldTextView.VisualLinesChanged-=VisualLinesChanged;base.OnTextViewChanged(oldTextView,newTextView);if(newTextView!=null)newTextView.VisualLinesChanged+=VisualLinesChanged;InvalidateVisual();}
 /// <summary>
 /// Any text change may change the line count's digit width, so the gutter is remeasured after each
 /// change.
 /// </summary>
 protected override void OnDocumentChanged(TextDocument? oldDocument,TextDocument? newDocument){if(oldDocument!=null)oldDocument.TextChanged-=LineCountChanged;base.OnDocumentChanged(oldDocument,newDocument);if(newDocument!=null)newDocument.TextChanged+=LineCountChanged;InvalidateMeasure();}
 private void LineCountChanged(object?sender,EventArgs e)=>InvalidateMeasure();
    private void VisualLinesChanged(object?sender,EventArgs e)=>InvalidateVisual();
}

internal static class JsonFoldingStrategy
{
 internal static List<NewFolding> Create(TextDocument document)
 {
  var foldings=new List<NewFolding>();var stack=new Stack<(int Offset,char Opener)>();string text=document.Text;bool inString=false;bool escaped=false;
  // Quoted text is skipped, with a backslash escaping the next character, so brackets inside
  // strings are ignored. A closer pops the latest opener whatever its kind; closers with an empty
  // stack are ignored. For example, "[1,\n2]" yields a fold from 0 to 7, the closing bracket
  // included. Pairs on one line give none.
  for(int i=0;i<text.Length;i++){char c=text[i];if(inString){if(escaped)escaped=false;else if(c=='\\')escaped=true;else if(c=='"')inString=false;continue;}if(c=='"'){inString=true;continue;}if(c=='{'||c=='[')stack.Push((i,c));else if((c=='}'||c==']')&&stack.Count>0){var open=stack.Pop();if(document.GetLineByOffset(open.Offset).LineNumber!=document.GetLineByOffset(i).LineNumber)foldings.Add(new NewFolding(open.Offset,i+1){Name=open.Opener=='{'?"{···}":"[···]"});}}
  // Inner pairs close first and are added first, so sorting by start restores the order
  // UpdateFoldings requires.
  foldings.Sort((a,b)=>a.StartOffset.CompareTo(b.StartOffset));return foldings;
 }
}

internal sealed class JsonFoldingInteraction:IFoldingInteraction
{
 internal Brush Text{get;set;}=Brushes.Black;
 /// <summary>
 /// Returns no marker presentation; the gutter draws its own chevrons.
 /// </summary>
 public FoldingMarkerPresentation? GetMarkerPresentation(FoldingAnchorGroup group,bool isRulerHovered,bool isRowHovered)=>null;
 public void OnMarkerClick(FoldingAnchorGroup group){}
 /// <summary>
 /// When several folded sections are candidates, the earliest start wins, and among equal starts
 /// the longest section.
 /// </summary>
 public FoldingSection? SelectPlaceholderSection(System.Collections.Generic.IList<FoldingSection> foldedSections)=>foldedSections.OrderBy(s=>s.StartOffset).ThenByDescending(s=>s.EndOffset).First();
 /// <summary>
 /// The placeholder shows the section title in the Text brush, with an unlimited width.
 /// </summary>
 public FoldingPlaceholderPresentation? GetPlaceholderPresentation(FoldingSection section,double availableWidth)=>new("",section.Title,Text,double.PositiveInfinity,"…",null);
 public void OnPlaceholderClick(FoldingSection section)=>section.IsFolded=false;
 public void OnPlaceholderLineRemainderClick(FoldingSection section,bool expand){if(expand)section.IsFolded=false;}
}

internal static class JsonHighlighting
{
 /// <summary>
 /// One definition is cached, keyed by the string and number colours; a different palette replaces
 /// it.
 /// </summary>
 private static IHighlightingDefinition? cached;private static string cachedKey="";
 internal static IHighlightingDefinition? For(DocumentViewPalette palette)
 {
  // The nested span takes a backslash and the next character, so an escaped quote does not end a
  // string. true, false, null and numeric literals all use the Number colour.
  string key=Hex(palette.String)+Hex(palette.Number);if(cached!=null&&cachedKey==key)return cached;using var reader=System.Xml.XmlReader.Create(new StringReader(@"<SyntaxDefinition name=""TP-DocumentJson"" xmlns=""http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008""><Color name=""String"" foreground=""" + Hex(palette.String) + @""" /><Color name=""Number"" foreground=""" + Hex(palette.Number) + @""" /><RuleSet><Span color=""String"" multiline=""false""><Begin>""</Begin><End>""</End><RuleSet><Span begin=""\\"" end=""."" /></RuleSet></Span><Keywords color=""Number""><Word>true</Word><Word>false</Word><Word>null</Word></Keywords><Rule color=""Number"">-?\b\d+(\.\d+)?([eE][+-]?\d+)?\b</Rule></RuleSet></SyntaxDefinition>"));cached=ICSharpCode.AvalonEdit.Highlighting.Xshd.HighlightingLoader.Load(reader,ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance);cachedKey=key;return cached;
 }
 /// <summary>
 /// Alpha is dropped; any brush other than a SolidColorBrush maps to black.
 /// </summary>
 private static string Hex(Brush? brush)=>brush is SolidColorBrush b?$"#{b.Color.R:X2}{b.Color.G:X2}{b.Color.B:X2}":"#000000";
}

internal static class DocumentDetailRow
{
 // Converts one JSON object into row and column data, one column per property.
 internal static (RowInterface Row,List<ColumnInterface> Columns)? ForObject(string? json)
 {
  // Returns null for null input, malformed JSON, or a root that is not an object. Properties are
  // ordered by ordinal name, so column indexes follow that order. Strings are stored unescaped,
  // JSON null as null, and every other value as its raw JSON text.
  if(json==null)return null;try{using var document=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=512});if(document.RootElement.ValueKind!=JsonValueKind.Object)return null;var data=new Dictionary<int,FieldDataInterface>();var columns=new Dictionary<int,ColumnInterface>();var list=new List<ColumnInterface>();int i=0;foreach(var property in document.RootElement.EnumerateObject().OrderBy(m=>m.Name,StringComparer.Ordinal)){var value=property.Value;var column=new ColumnData(property.Name,i,-1,0,0,Type(value.ValueKind),"","","","");columns[i]=column;data[i]=new FieldData{Data=value.ValueKind==JsonValueKind.String?value.GetString():value.ValueKind==JsonValueKind.Null?null:value.GetRawText()};list.Add(column);i++;}return(new RowData(data,columns),list);}catch(JsonException){return null;}
 }
 /// <summary>
 /// Both booleans map to MG_bool; Null and Undefined fall to MG_unknown.
 /// </summary>
 private static DataType Type(JsonValueKind kind)=>kind switch{JsonValueKind.String=>DataType.MG_string,JsonValueKind.Number=>DataType.MG_number,JsonValueKind.True or JsonValueKind.False=>DataType.MG_bool,JsonValueKind.Array=>DataType.MG_array,JsonValueKind.Object=>DataType.MG_json,_=>DataType.MG_unknown};
}

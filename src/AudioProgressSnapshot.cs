/*
 * Turns one JSON progress message into a snapshot. Missing or non-integer fields become 0, percent
 * is clamped to 0–100, and negative counts are raised to 0.
 */
using System.Text.Json;
namespace LRUS;
internal sealed record AudioProgressSnapshot(int Percent,int Current,int Total,string Label,bool Complete){
 /// <summary>
 /// Complete needs percent 100 and a status that is absent or "completed". For example,
 /// {"percent":150} clamps to 100 and counts as complete.
 /// </summary>
 internal static AudioProgressSnapshot Parse(string json){using var document=JsonDocument.Parse(json);var root=document.RootElement;int Number(string name)=>root.TryGetProperty(name,out var value)&&value.TryGetInt32(out var number)?number:0;var percent=Math.Clamp(Number("percent"),0,100);var label=root.TryGetProperty("label",out var labelValue)?labelValue.GetString()??"Загрузка реплик":"Загрузка реплик";var status=root.TryGetProperty("status",out var statusValue)?statusValue.GetString():null;return new(percent,Math.Max(0,Number("current")),Math.Max(0,Number("total")),label,percent==100&&(status==null||status=="completed"));}
 }

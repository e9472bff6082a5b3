using System.Collections.Generic;

namespace TelreLia.Io.Intercom;

// Данные, которые live-канал сообщает remote JS-мосту в ответ на ws_join.
public sealed record RemoteBrowserPublishJoin(
  string RtcUrl,
  string RtcToken,
  string RoomName,
  string Identity,
  IReadOnlyList<string> DirectRtcUrls,
  bool SidecarReady,
  string? RtcUrlRelay = null); // явный relay URL; null — не задан

// Описание одной медиа-дорожки источника.
public sealed record RemoteBrowserSourceTrack(string Sid, string Kind, bool Muted, int Width, int Height, string MimeType);

// Описание одного участника комнаты-источника вместе с его дорожками.
public sealed record RemoteBrowserSourceParticipant(
  string Identity,
  string Name,
  bool IsIngest,
  bool IsBridge,
  IReadOnlyList<RemoteBrowserSourceTrack> Tracks);

// Состояние медиа выбранной комнаты-источника по данным нескольких независимых датчиков.
// <c>null</c> у CaptureLive / RtcLive — датчик не был спрошен.
public sealed record RemoteBrowserSourceRoomInfo(
  string SourceId,
  string Name,
  string RoomName,
  bool CatalogLive,
  string Media,
  int ParticipantCount,
  IReadOnlyList<RemoteBrowserSourceParticipant> Publishers,
  int VideoTrackCount,
  bool HasLiveVideoFrames,
  bool HasZeroSizeVideo,
  bool? CaptureLive = null,
  bool? RtcLive = null);

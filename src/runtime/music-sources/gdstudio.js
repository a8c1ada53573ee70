/**
 * @name GD Studio
 * @description Playable URLs for wy, tx, kg and kw through music-api.gdstudio.xyz
 * @version 1.0.0
 */
const { EVENT_NAMES, request, on, send } = globalThis.lx;

const API_SOURCES = { wy: 'netease', tx: 'tencent', kg: 'kugou', kw: 'kuwo' };
const BIT_RATES = { '128k': '128', '320k': '320', flac: '999' };

const get = (url) => new Promise((resolve, reject) => {
  request(url, { method: 'GET', timeout: 15000 }, (error, response) => (error ? reject(error) : resolve(response)));
});

on(EVENT_NAMES.request, async ({ source, action, info }) => {
  if (action !== 'musicUrl' || !API_SOURCES[source]) throw new Error(`${source} ${action} is not served`);
  const musicInfo = info.musicInfo || {};
  // Kugou songs are known by their hash, the others by songmid.
  const id = (source === 'kg' ? musicInfo.hash : musicInfo.songmid) || '';
  const response = await get('https://music-api.gdstudio.xyz/api.php?types=url&source=' + API_SOURCES[source] +
    '&id=' + encodeURIComponent(id) + '&br=' + (BIT_RATES[info.type] || BIT_RATES['128k']));
  const url = response.body && response.body.url;
  if (response.statusCode !== 200 || !url) throw new Error('the music API gave no URL for this song');
  return url;
});

const sources = {};
for (const source of Object.keys(API_SOURCES)) {
  sources[source] = { name: source, type: 'music', actions: ['musicUrl'], qualitys: Object.keys(BIT_RATES) };
}
send(EVENT_NAMES.inited, { openDevTools: false, sources });

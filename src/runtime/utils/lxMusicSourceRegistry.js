'use strict';
// Every music source script under music-sources/, loaded once when the server starts, and the
// provider list and resolve that the server answers from them.
const fs = require('fs');
const path = require('path');
const { loadMusicSource } = require('./lxMusicSourceRuntime');

function httpError(status, message) {
  return Object.assign(new Error(message), { status });
}

// The name comes from the script's leading comment (`@name ...`), else its file name.
function headerName(code, id) {
  const header = code.match(/^\s*\/\*[\s\S]*?\*\//);
  const name = header && header[0].match(/@name\s+(.+)/);
  return name ? name[1].trim() : id;
}

async function loadRegistry(folder) {
  const providers = [];
  for (const file of fs.readdirSync(folder).filter((name) => name.endsWith('.js')).sort()) {
    const fullPath = path.join(folder, file);
    const id = path.basename(file, '.js');
    // One broken script leaves the others usable.
    try {
      const code = fs.readFileSync(fullPath, 'utf8');
      const { sources, handle } = await loadMusicSource(fullPath, code);
      providers.push({ id, name: headerName(code, id), sources, handle });
    } catch (error) {
      console.error(`music source ${file} failed to load: ${error.message}`);
    }
  }

  const serving = (source) => providers.filter((provider) => source === 'all' || provider.sources[source]);

  return {
    list: (source) => serving(source).map(({ id, name, sources }) => ({ id, name, sources: Object.keys(sources) })),

    // With providerId only that provider is asked, else each that serves the source in turn.
    async resolve({ source, quality, musicInfo, providerId }) {
      const candidates = serving(source).filter((provider) => source !== 'all' && (!providerId || provider.id === providerId));
      if (candidates.length === 0) throw httpError(404, `No music source serves ${source}${providerId ? ` as ${providerId}` : ''}`);
      let failure = 'No music source gave a playable URL';
      for (const provider of candidates) {
        try {
          const url = await provider.handle({ source, action: 'musicUrl', info: { type: quality, musicInfo } });
          if (typeof url === 'string' && /^https?:\/\//i.test(url)) {
            return { url, quality, providerId: provider.id, providerName: provider.name };
          }
          failure = `${provider.name} gave no playable URL`;
        } catch (error) {
          failure = `${provider.name}: ${error && error.message ? error.message : error}`;
        }
      }
      throw httpError(502, failure);
    },
  };
}

module.exports = { loadRegistry, httpError };

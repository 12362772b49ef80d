// Brinobex's page script: everything the components call through JS interop, as window.chirp.
// Storage keys match the inline scripts in Components/App.razor.
(function () {
    'use strict';

    // Storage can be off (private modes, blocked cookies): reads give null, writes do nothing.
    function get(store, key) { try { return store.getItem(key); } catch (e) { return null; } }
    function put(store, key, value) {
        try { if (value == null) store.removeItem(key); else store.setItem(key, value); } catch (e) { }
    }
    var local = function () { return window.localStorage; };
    var session = function () { return window.sessionStorage; };
    var root = document.documentElement;
    var plainName = /^[A-Za-z0-9_-]{1,40}$/;   // what App.razor accepts in a carried fragment

    // ---- Tabs of the in-game browser frame (Shared/BrowserFrame.razor) ----

    var tabRef = null;

    // An in-app link under the event's target, as the frame's tabs hold it ("/u/someone").
    function inAppLink(e) {
        var a = e.target && e.target.closest ? e.target.closest('a[href]') : null;
        if (!a || a.hasAttribute('download') || (a.target && a.target !== '_self')) return null;
        var u;
        try { u = new URL(a.href, document.baseURI); } catch (err) { return null; }
        if (u.origin !== location.origin) return null;
        return { url: u.pathname + u.search + u.hash, title: (a.getAttribute('title') || a.textContent || '').trim() };
    }

    // Middle-click or ctrl/cmd-click on an in-app link opens it in a frame tab, while the frame shows.
    function newTabClick(e) {
        var middle = e.type === 'auxclick' && e.button === 1;
        var modified = e.type === 'click' && e.button === 0 && (e.ctrlKey || e.metaKey);
        if (!(middle || modified) || !tabRef || !root.classList.contains('framed')) return;
        var link = inAppLink(e);
        if (!link) return;
        e.preventDefault();
        e.stopPropagation();
        try { tabRef.invokeMethodAsync('OpenInNewTab', link.url, link.title).catch(function () { }); } catch (err) { }
    }

    var tabs = {
        save: function (json) { put(session(), 'chirp.tabs', json); },
        load: function () { return get(session(), 'chirp.tabs'); },
        hook: function (ref) {
            if (!tabRef) {
                document.addEventListener('click', newTabClick, true);
                document.addEventListener('auxclick', newTabClick, true);
            }
            tabRef = ref;
        },
        scroll: function () { return window.scrollY || root.scrollTop || 0; },
        // The tab's page renders after the switch: try again for a moment until it is tall enough.
        restoreScroll: function (y) {
            y = Number(y) || 0;
            var tries = 0;
            var go = function () {
                window.scrollTo(0, y);
                if (Math.abs(window.scrollY - y) > 1 && ++tries < 20) setTimeout(go, 50);
            };
            requestAnimationFrame(go);
        }
    };

    // ---- Look (Shared/LookSettings.razor.cs) ----

    var look = {
        // key: null (follow the world), a built-in look, or "pack:<id>" with that pack's stylesheet.
        pick: function (key, css) {
            put(local(), 'chirp.look', key || null);
            if (key) root.setAttribute('data-look-pick', key); else root.removeAttribute('data-look-pick');
            var style = document.getElementById('chirp-picked-look');
            if (key && key.indexOf('pack:') === 0 && css) {
                put(local(), 'chirp.look.css', css);
                if (!style) {
                    style = document.createElement('style');
                    style.id = 'chirp-picked-look';
                    document.head.appendChild(style);
                }
                style.textContent = css;
            } else {
                put(local(), 'chirp.look.css', null);
                if (style) style.remove();
            }
        }
    };

    // ---- Music (Shared/MusicPlayer.razor.cs, Shared/MusicSettings.razor.cs) ----
    // One <audio>. What plays: the player's pick, else the page's scene, else the world's theme.
    // A built-in set plays the track list /music/<set>.json ([{src, title}], src relative to
    // /music/) if there is one, and nothing otherwise. Off until the player turns it on.

    var music = (function () {
        var ON = 'chirp.music.on', VOL = 'chirp.music.volume', PICK = 'chirp.music.pick', TRACKS = 'chirp.music.pickTracks';
        var audio = null, list = [], index = 0, errors = 0, playing = null, ask = 0;
        var theme = { key: 'default', tracks: null }, scene = { key: '', tracks: null };
        var sets = {};

        function enabled() { return get(local(), ON) === '1'; }
        function volume() {
            var v = parseFloat(get(local(), VOL));
            return v >= 0 && v <= 1 ? v : 0.4;
        }

        function clean(tracks, base) {
            if (!Array.isArray(tracks)) return [];
            return tracks.filter(function (t) { return t && typeof t.src === 'string' && t.src; })
                .map(function (t) { return { src: new URL(t.src, base).href, title: typeof t.title === 'string' ? t.title : '' }; });
        }

        function setTracks(key) {
            if (!plainName.test(key)) return Promise.resolve([]);
            if (!sets[key]) {
                var base = new URL('music/', document.baseURI);
                sets[key] = fetch(new URL(key + '.json', base), { cache: 'no-cache' })
                    .then(function (r) { return r.ok ? r.json() : []; })
                    .then(function (a) { return clean(a, base); })
                    .catch(function () { return []; });
            }
            return sets[key];
        }

        function player() {
            if (!audio) {
                audio = new Audio();
                audio.preload = 'auto';
                audio.addEventListener('ended', next);
                audio.addEventListener('playing', function () { errors = 0; });
                // A missing file moves on, but not round and round a list of missing files.
                audio.addEventListener('error', function () { if (list.length && ++errors < list.length) next(); });
            }
            audio.volume = volume();
            return audio;
        }

        // Browsers may refuse to play before the page is touched: try again on the first touch.
        function retryOnGesture() {
            var again = function () {
                document.removeEventListener('pointerdown', again, true);
                document.removeEventListener('keydown', again, true);
                if (enabled() && audio && audio.paused && list.length) audio.play().catch(function () { });
            };
            document.addEventListener('pointerdown', again, true);
            document.addEventListener('keydown', again, true);
        }

        function play() {
            var a = player();
            a.src = list[index].src;
            a.play().catch(retryOnGesture);
        }

        function stop() {
            if (audio) { audio.pause(); audio.removeAttribute('src'); audio.load(); }
            list = [];
            playing = null;
        }

        function next() {
            if (!list.length) return;
            index = (index + 1) % list.length;
            play();
        }

        function choice() {
            var pick = get(local(), PICK);
            if (pick) {
                var tracks = null;
                try { tracks = JSON.parse(get(local(), TRACKS) || 'null'); } catch (e) { }
                return { key: pick, tracks: Array.isArray(tracks) ? tracks : null };
            }
            return scene.key ? scene : theme;
        }

        function update() {
            if (!enabled()) { ask++; stop(); return; }
            var c = choice();
            var id = c.key + '|' + (c.tracks ? JSON.stringify(c.tracks) : '');
            if (id === playing) return;
            playing = id;
            var mine = ++ask;
            var ready = c.tracks ? Promise.resolve(clean(c.tracks, document.baseURI)) : setTracks(c.key);
            ready.then(function (tracks) {
                if (mine !== ask) return;   // something else was asked for meanwhile
                if (!tracks.length) { stop(); playing = id; return; }
                list = tracks;
                errors = 0;
                // A built-in set starts anywhere in its list; a given list plays as given.
                index = c.tracks ? 0 : Math.floor(Math.random() * tracks.length);
                play();
            });
        }

        function given(custom) { return Array.isArray(custom) ? custom : null; }

        return {
            setTheme: function (key, custom) { theme = { key: key || 'default', tracks: given(custom) }; update(); },
            setScene: function (key, custom) { scene = { key: key || '', tracks: key ? given(custom) : null }; update(); },
            setPick: function (key, custom) {
                put(local(), PICK, key || null);
                put(local(), TRACKS, key && given(custom) ? JSON.stringify(custom) : null);
                update();
            },
            skip: function () { if (enabled()) next(); },
            setEnabled: function (on) { put(local(), ON, on ? '1' : '0'); update(); },
            setVolume: function (v) {
                v = Math.min(1, Math.max(0, Number(v) || 0));
                put(local(), VOL, String(v));
                if (audio) audio.volume = v;
            },
            state: function () {
                var t = enabled() && list.length ? list[index] : null;
                return { enabled: enabled(), volume: volume(), title: t && t.title ? t.title : null, pick: get(local(), PICK) };
            }
        };
    })();

    // ---- Moving between Brinobexes ----

    // The address with this player's music and look in its fragment, read by App.razor's first script.
    // Pack picks don't travel (another host may not have the pack): they go as "" (the world's own).
    function carry(url) {
        var p = new URLSearchParams();
        p.set('chirp.music', get(local(), 'chirp.music.on') === '1' ? '1' : '0');
        var v = parseFloat(get(local(), 'chirp.music.volume'));
        if (v >= 0 && v <= 1) p.set('chirp.volume', String(v));
        var pick = get(local(), 'chirp.music.pick'), picked = get(local(), 'chirp.look');
        p.set('chirp.pick', pick && plainName.test(pick) ? pick : '');
        p.set('chirp.look', picked && plainName.test(picked) ? picked : '');
        return String(url).split('#')[0] + '#' + p.toString();
    }

    function canGoHome(home) {
        if (typeof home !== 'string' || !home) return false;
        try {
            var u = new URL(home);
            return (u.protocol === 'http:' || u.protocol === 'https:') && u.origin === home.replace(/\/+$/, '');
        } catch (e) { return false; }
    }

    // ---- Links inside posts (GameComponent.cs): `onclick="return chirp.go(event, this)"` ----
    // The post card behind the link must not open too, and the page changes through Blazor's router.
    // A click meant for a new tab or window is left to the browser.
    function go(e, a) {
        e = e || window.event;
        if (e) e.stopPropagation();
        if (!e || e.button > 0 || e.ctrlKey || e.metaKey || e.shiftKey || e.altKey) return true;
        if (!window.Blazor || !Blazor.navigateTo) return true;
        Blazor.navigateTo(a.getAttribute('href'));
        return false;
    }

    window.chirp = {
        tabs: tabs,
        setBookmarksBar: function (on) { root.classList.toggle('has-bookmarks', !!on); },
        focusSelect: function (el) {
            if (!el || !el.focus) return;
            el.focus();
            if (el.select) el.select();
        },
        look: look,
        music: music,
        carry: carry,
        enterGame: function (url) { location.assign(carry(url)); },
        canGoHome: canGoHome,
        goHome: function (link) { if (link) location.assign(link); },
        scrollBottom: function (id) {
            var el = document.getElementById(id);
            if (el) el.scrollTop = el.scrollHeight;
        },
        go: go
    };
})();

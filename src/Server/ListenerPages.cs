/*
 * Holds the three listener pages as raw string constants, each made by prefixing the shared Head,
 * which carries the stylesheet and a small script toolkit. The pages talk to HttpStreamServer only
 * through its JSON endpoints and the mount URL, passing along the station query of their own
 * address, and they redraw by polling. Theme colours arrive as CSS custom properties from
 * /api/branding, and the stylesheet gives every var() a fallback so pages look right before that
 * first response.
 */
namespace Elnotia.Server;

/// <summary>
/// The listener website's pages, served by <see cref="HttpStreamServer"/>. Each polls the JSON
/// endpoints every two seconds.
/// </summary>
internal static class ListenerPages
{
    /// <summary>
    /// The script defines $ as a getElementById shortcut and q as the page's query parameters. esc
    /// turns &amp; &lt; &gt; " ' into numeric entities and is applied to every server value placed
    /// in innerHTML or an attribute. api appends the station parameter with ? or &amp; depending on
    /// whether the path already has a query, and it sends a JSON POST when given a body. every runs
    /// its function once at once and then every 2000 ms.
    /// </summary>
    private const string Head = """
        <!doctype html><html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width">
        <style>
        body{font-family:sans-serif;margin:0;background:var(--bg-main,#0b0e14);color:var(--text-main,#eee)}
        header{padding:12px;border-bottom:3px solid var(--accent,#0cf)} a{color:var(--accent,#0cf);margin-right:10px}
        main{display:grid;grid-template-columns:repeat(auto-fit,minmax(280px,1fr));gap:12px;padding:12px}
        section{background:var(--pill-bg,#141923);border:1px solid var(--pill-border,#232c3d);border-radius:6px;padding:10px}
        .log{height:240px;overflow:auto} .muted{color:var(--text-muted,#999)} [hidden]{display:none}
        button{background:var(--accent,#0cf);border:0;padding:4px 8px;margin:2px;border-radius:4px;cursor:pointer}
        </style>
        <script>
        const $=id=>document.getElementById(id),q=new URLSearchParams(location.search);
        const esc=s=>String(s??'').replace(/[&<>"']/g,c=>'&#'+c.charCodeAt(0)+';');
        const st=q.get('station')?'station='+encodeURIComponent(q.get('station')):'';
        const api=(p,b)=>fetch('/api/'+p+(p.includes('?')?'&':'?')+st,b?{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(b)}:undefined);
        const every=f=>{f();setInterval(f,2000);};
        </script>
        """;

    /// <summary>
    /// A random uid kept in localStorage serves as both the chat user id and the poll voter id.
    /// Since bv and hv start at -1, the first state poll loads branding and history, and later ones
    /// reload only when a version or the song title changes. The player source is set only when
    /// isLive turns true, so a playing stream is not restarted at every poll. The analyser is
    /// created on first play; an fftSize of 64 gives 32 bars, and the backdrop mixes in up to 50%
    /// accent by average level.
    /// </summary>
    public const string Station = Head + """
        <title id="title">Radio</title></head><body>
        <header><h1 id="name"></h1><div id="tagline" class="muted"></div><nav id="nav"></nav></header>
        <main>
        <section><h3>Now playing</h3><div id="np"></div><audio id="player" controls></audio>
        <select id="viz"></select><canvas id="vis" width="300" height="60" style="display:block;width:100%"></canvas>
        <div id="live" class="muted"></div><div id="reactions"></div></section>
        <section id="chatBox"><h3>Chat</h3><div id="chat" class="log"></div>
        <input id="nick" placeholder="Nickname" size="10"><input id="msg" placeholder="Say something"><button onclick="sendChat()">Send</button></section>
        <section id="reqBox"><h3>Request a song</h3><input id="req" placeholder="Artist - Title"><button onclick="sendReq()">Request</button><div id="reqMsg" class="muted"></div></section>
        <section id="pollBox" hidden><h3>Poll</h3><div id="poll"></div></section>
        <section id="histBox"><h3>Recently played</h3><ol id="hist"></ol></section>
        </main>
        <script>
        const uid=localStorage.uid||(localStorage.uid=Math.random().toString(36).slice(2)+Date.now().toString(36));
        $('nick').value=localStorage.nick||'';
        let bv=-1,hv=-1,live=null,song=null;
        async function branding(){const b=await(await api('branding')).json();
         document.title=b.pageTitle||b.stationName;$('name').textContent=b.stationName;$('tagline').textContent=b.tagline;
         for(const[k,v]of Object.entries(b.theme))document.documentElement.style.setProperty(k,v);
         $('nav').innerHTML=b.navLinks.map(l=>`<a href="${esc(l.url)}">${esc(l.label)}</a>`).join('')
          +(b.stations.length>1?b.stations.map(s=>`<a href="/?station=${encodeURIComponent(s.mount)}">${esc(s.name)}</a>`).join(''):'');
         const v=$('viz'),cur=v.value;backdrop=b.dynamicBackdrop;accent=b.theme['--accent']||'#0cf';
         v.innerHTML=b.reactors.map(r=>`<option value="${esc(r.id)}">${esc(r.emoji)} ${esc(r.label)}</option>`).join('');
         v.value=cur;if(!v.value)v.value=b.defaultVisualizer;}
        let an,data,backdrop=false,accent='#0cf';
        $('player').onplay=()=>{if(an)return;const ac=new AudioContext();an=ac.createAnalyser();an.fftSize=64;
         ac.createMediaElementSource($('player')).connect(an);an.connect(ac.destination);data=new Uint8Array(an.frequencyBinCount);draw();};
        function draw(){requestAnimationFrame(draw);an.getByteFrequencyData(data);const c=$('vis'),g=c.getContext('2d'),w=c.width/data.length;
         g.clearRect(0,0,c.width,c.height);g.fillStyle=accent;
         data.forEach((x,i)=>g.fillRect(i*w,c.height*(1-x/255),w-1,c.height*x/255));
         document.body.style.background=backdrop?`color-mix(in srgb,var(--accent,#0cf) ${data.reduce((a,x)=>a+x,0)/data.length/255*50}%,var(--bg-main,#0b0e14))`:'';}
        async function history(){const r=await api('history');$('histBox').hidden=!r.ok;
         if(r.ok)$('hist').innerHTML=(await r.json()).map(h=>`<li>${esc(h.artist)} – ${esc(h.title)}</li>`).join('');}
        every(async()=>{const s=await(await api('state')).json(),np=s.nowPlaying||{};
         if(s.brandingVersion!==bv){bv=s.brandingVersion;branding();}
         if(s.historyVersion!==hv||np.title!==song){hv=s.historyVersion;song=np.title;history();}
         $('np').innerHTML=`<b>${esc(np.title||'—')}</b><div class="muted">${esc(np.artist)}</div>`;
         if(s.isLive!==live){live=s.isLive;if(live)$('player').src='/'+s.mount;}
         $('live').textContent=live?`On air · ${s.listeners} listening`:'Off air';
         $('reactions').innerHTML=['🔥','❤️','👏','😂'].map(e=>`<button onclick="react('${e}')">${e} ${(s.reactions||{})[e]||0}</button>`).join('');
         const p=s.poll;$('pollBox').hidden=!p;
         if(p)$('poll').innerHTML=`<p>${esc(p.question)}</p>`+p.options.map((o,i)=>`<button onclick="vote(${i})">${esc(o)} (${p.votes[i]})</button>`).join('');
         $('chatBox').hidden=!s.chatEnabled;$('reqBox').hidden=!s.requestsEnabled;
         if(s.chatEnabled){const c=$('chat'),m=await(await api('chat')).json();
          c.innerHTML=m.map(x=>`<div><b style="color:${esc(x.color||'inherit')}">${esc(x.sender)}</b> ${esc(x.text)}</div>`).join('');c.scrollTop=c.scrollHeight;}});
        async function sendChat(){const n=$('nick').value.trim(),t=$('msg').value.trim();if(!n||!t)return;localStorage.nick=n;
         const r=await api('chat',{sender:n,text:t,userId:uid,fingerprint:uid});$('msg').value=r.ok?'':t;}
        async function sendReq(){const r=await api('request',{query:$('req').value});$('reqMsg').textContent=r.ok?'Request sent!':'Requests are closed.';if(r.ok)$('req').value='';}
        function react(e){api('reaction',{reaction:e});}
        function vote(i){api('poll',{userId:uid,option:i});}
        </script></body></html>
        """;

    /// <summary>
    /// The passcode and name may be prefilled from the query, and each poll resends the typed
    /// passcode, showing "Wrong passcode." on refusal. host=1 in the address only asks to post as
    /// host, which the server grants only from the studio machine. These calls skip api, so no
    /// station parameter is sent and the green room is shared by all stations.
    /// </summary>
    public const string GreenRoom = Head + """
        <title>Green Room</title></head><body>
        <header><h1>Green Room</h1><input id="pin" type="password" placeholder="Passcode"><input id="name" placeholder="Your name"></header>
        <main><section><div id="log" class="log"></div><div id="err" class="muted"></div>
        <input id="msg" placeholder="Message"><button onclick="send()">Send</button></section></main>
        <script>
        $('pin').value=q.get('pin')||'';$('name').value=q.get('name')||'';
        every(async()=>{const r=await fetch('/api/greenroom?pin='+encodeURIComponent($('pin').value));
         $('err').textContent=r.ok?'':'Wrong passcode.';if(!r.ok)return;const l=$('log');
         l.innerHTML=(await r.json()).map(m=>`<div><b style="color:${esc(m.color)}">${esc(m.sender)}</b> ${esc(m.text)}</div>`).join('');l.scrollTop=l.scrollHeight;});
        async function send(){const t=$('msg').value.trim(),n=$('name').value.trim();if(!t||!n)return;
         const r=await fetch('/api/greenroom',{method:'POST',headers:{'Content-Type':'application/json'},
          body:JSON.stringify({pin:$('pin').value,sender:n,text:t,isHost:q.get('host')==='1'})});if(r.ok)$('msg').value='';}
        </script></body></html>
        """;

    /// <summary>
    /// Meant for capture with a transparent background: it sets the accent once from branding's
    /// plain accent rather than the full theme, then polls state only for title and artist.
    /// </summary>
    public const string Overlay = Head + """
        <title>Overlay</title><style>body{background:transparent}</style></head><body>
        <div style="padding:12px;border-left:6px solid var(--accent,#0cf);background:#000a;display:inline-block">
        <div id="title" style="font-size:28px;font-weight:bold"></div><div id="artist" class="muted"></div></div>
        <script>
        api('branding').then(r=>r.json()).then(b=>document.documentElement.style.setProperty('--accent',b.accent));
        every(async()=>{const np=(await(await api('state')).json()).nowPlaying||{};
         $('title').textContent=np.title||'';$('artist').textContent=np.artist||'';});
        </script></body></html>
        """;
}

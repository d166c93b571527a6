// Console scripts called from the Dashboard through IJSRuntime.
window.elnotiaDragDrop = {
    // Makes the cards of the "col-N" columns draggable between columns and reports each drop
    // to the Dashboard's OnCardDropped(oldIndex, newIndex, sourceColId, targetColId).
    init: function (columnIds, dotNetRef) {
        let dragged = null;
        const cardsOf = col => Array.from(col.querySelectorAll(':scope > .elnotia-draggable-item'));
        columnIds.forEach(id => {
            const col = document.getElementById(id);
            if (!col || col.dataset.elnotiaDnd) return;
            col.dataset.elnotiaDnd = '1';
            col.addEventListener('dragstart', e => {
                const card = e.target.closest && e.target.closest('.elnotia-draggable-item');
                if (!card || card.parentElement !== col) return;
                dragged = { card: card, col: col, index: cardsOf(col).indexOf(card) };
                e.dataTransfer.effectAllowed = 'move';
            });
            col.addEventListener('dragover', e => { if (dragged) e.preventDefault(); });
            col.addEventListener('drop', e => {
                if (!dragged) return;
                e.preventDefault();
                const over = e.target.closest && e.target.closest('.elnotia-draggable-item');
                const cards = cardsOf(col).filter(c => c !== dragged.card);
                const newIndex = over && over.parentElement === col && over !== dragged.card ? cards.indexOf(over) : cards.length;
                const from = dragged;
                dragged = null;
                dotNetRef.invokeMethodAsync('OnCardDropped', from.index, newIndex, from.col.id, col.id);
            });
            col.addEventListener('dragend', () => { dragged = null; });
        });
        const markDraggable = () => document.querySelectorAll('.elnotia-draggable-item:not([draggable])')
            .forEach(c => c.setAttribute('draggable', 'true'));
        markDraggable();
        if (!this._observer) {
            this._observer = new MutationObserver(markDraggable);
            this._observer.observe(document.body, { childList: true, subtree: true });
        }
    },

    // Fills the top bar's TX meter with the louder output channel (levels are 0..1).
    setStreamOutLevels: function (left, right, mic, isLive) {
        const fill = document.getElementById('topbar-tx-indicator');
        if (!fill) return;
        fill.style.width = Math.round(Math.min(1, Math.max(left, right)) * 100) + '%';
        fill.style.opacity = isLive ? '1' : '0.4';
    }
};

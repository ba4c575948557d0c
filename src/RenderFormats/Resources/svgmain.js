// Helper script of the SVG files that SvgRender writes with extra info: while the pointer is over
// a figure's group, its vd_tooltip (else its typename and id) is shown beside the pointer.
var tooltip = null;

function Init(evt) {
    var root = document.documentElement;
    tooltip = document.createElementNS("http://www.w3.org/2000/svg", "text");
    tooltip.setAttribute("visibility", "hidden");
    tooltip.setAttribute("pointer-events", "none");
    tooltip.setAttribute("font-size", root.viewBox.baseVal.height / 30);
    root.appendChild(tooltip);
}

function element_mouseover(evt) {
    var figure = evt.currentTarget;
    var text = figure.getAttribute("vd_tooltip");
    if (!text)
        text = figure.getAttribute("typename") + " " + (figure.getAttribute("id") || "");
    tooltip.textContent = text;
    tooltip.setAttribute("visibility", "visible");
    element_onmousemove(evt);
}

function element_onmousemove(evt) {
    var root = document.documentElement;
    var point = root.createSVGPoint();
    point.x = evt.clientX;
    point.y = evt.clientY;
    point = point.matrixTransform(root.getScreenCTM().inverse());
    tooltip.setAttribute("x", point.x + root.viewBox.baseVal.height / 50);
    tooltip.setAttribute("y", point.y);
}

function element_onmouseout(evt) {
    tooltip.setAttribute("visibility", "hidden");
}

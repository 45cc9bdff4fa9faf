<?php
echo 'TelraTor.Handkasse';
